// STAND-IN: a parte do integrador Beltaro (o programa que carrega os plugins das prefeituras) que chama
// o plugin_sollemex2: cria o plugin, lê o envelope do pedido de um arquivo XML e chama uma operação
// pelo contrato IPluginSolucao. Uso:
//   mono Integrador.exe <metodo> [entrada.xml] [url] [certificado.pfx senha]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using plugins;

namespace Integrador
{
	public static class Programa
	{
		public static int Main(string[] args)
		{
			if (args.Length == 0)
			{
				Console.Error.WriteLine("uso: Integrador.exe <metodo> [entrada.xml] [url] [certificado.pfx senha]");
				return 2;
			}

			IPluginSolucao plugin = new plugin_sollemex2();
			string resposta = "", homologacao = "";
			try
			{
				string url = args.Length > 2 ? args[2] : "";
				X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;

				switch (args[0])
				{
					case "Versao":
						plugin.Versao(ref resposta);
						break;
					case "RetornaURLs":
						plugin.RetornaURLs(ref resposta, ref homologacao);
						resposta = "producao:    " + resposta + Environment.NewLine + "homologacao: " + homologacao;
						break;
					case "BeltaroEnviarLoteRps":
						plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "BeltaroEnviarLoteRpsSincrono":
						plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 1, ref resposta);
						break;
					case "BeltaroConsultarLoteRps":
						plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "BeltaroConsultarNfseRps":
						plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "BeltaroConsultarNfse":
						plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
						break;
					case "BeltaroCancelarNfse":
						plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
						break;
					default:
						throw new ArgumentException("Método desconhecido: " + args[0]);
				}
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("ERRO: " + ex.Message);
				return 1;
			}
			Console.WriteLine(resposta);
			return 0;
		}

		private static T Le<T>(string arquivo)
		{
			using (StreamReader leitor = new StreamReader(arquivo))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}
	}
}
