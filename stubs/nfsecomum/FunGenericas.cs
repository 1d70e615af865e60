// STAND-IN: funções genéricas do integrador (Funcoes.FunGenericas, biblioteca nfsecomum), que não acompanham
// este projeto. Lê as configurações de cada empresa do arquivo Configurador.xml, ao lado do programa:
// <Configurador><Empresa cnpj="..."><chave>valor</chave>...</Empresa></Configurador>
using System;
using System.IO;
using System.Xml;

namespace Funcoes
{
	public static class FunGenericas
	{
		/// <summary>
		/// Configuração chave da empresa cnpj; "" quando não existe.
		/// </summary>
		public static string BuscaComplementosConfigurador(string cnpj, string chave)
		{
			string arquivo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configurador.xml");
			if (!File.Exists(arquivo))
				return "";

			XmlDocument doc = new XmlDocument();
			doc.Load(arquivo);
			foreach (XmlElement empresa in doc.GetElementsByTagName("Empresa"))
			{
				if (empresa.GetAttribute("cnpj") == cnpj && empresa[chave] != null)
					return empresa[chave].InnerText;
			}
			return "";
		}

		/// <summary>
		/// Verdadeiro quando a empresa usa o número da nota como a prefeitura o devolve (NumeroNotaPrefeitura = sim).
		/// </summary>
		public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
		{
			return BuscaComplementosConfigurador(cnpj, "NumeroNotaPrefeitura").Trim() == "sim";
		}
	}
}
