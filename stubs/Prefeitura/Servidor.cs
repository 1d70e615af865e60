// STAND-IN: web service NFS-e da prefeitura (layout ABRASF 2.01 em SOAP), que não pode ser usado aqui.
// Servidor HTTP nesta máquina (localhost), com os lotes e as NFS-e em memória enquanto roda.
// A operação é o fim do cabeçalho SOAPAction; o pedido é o texto de nfseDadosMsg; a resposta vai em outputXML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace Prefeitura
{
	public class Servidor
	{
		private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

		private class Nfse
		{
			public string Prestador, Numero, CodigoVerificacao, DataEmissao, RpsNumero, RpsSerie, RpsTipo, Declaracao;
			public bool Cancelada;
		}

		private class Lote
		{
			public string Prestador, Mensagens;
			public List<Nfse> Notas = new List<Nfse>();
		}

		private readonly HttpListener listener = new HttpListener();
		private readonly List<Nfse> notas = new List<Nfse>();
		private readonly Dictionary<string, Lote> lotes = new Dictionary<string, Lote>();

		public static void Main(string[] args)
		{
			int porta = args.Length > 0 ? int.Parse(args[0]) : 8090;
			new Servidor(porta);
			Console.WriteLine("Prefeitura (stand-in) ouvindo em http://localhost:" + porta + "/");
			Thread.Sleep(Timeout.Infinite);
		}

		public Servidor(int porta)
		{
			listener.Prefixes.Add("http://localhost:" + porta + "/");
			listener.Start();
			new Thread(Atende) { IsBackground = true }.Start();
		}

		public void Para()
		{
			listener.Close();
		}

		private void Atende()
		{
			while (listener.IsListening)
			{
				HttpListenerContext contexto;
				try { contexto = listener.GetContext(); }
				catch (Exception) { return; }

				string operacao = (contexto.Request.Headers["SOAPAction"] ?? "").Trim('"');
				operacao = operacao.Substring(operacao.LastIndexOf('.') + 1);
				string saida;
				try
				{
					XmlDocument soap = new XmlDocument();
					soap.Load(contexto.Request.InputStream);
					XmlDocument pedido = new XmlDocument();
					pedido.LoadXml(soap.GetElementsByTagName("nfseDadosMsg", "*")[0].InnerText);
					string outputXML = Executa(operacao, pedido);
					contexto.Response.StatusCode = 200;
					saida = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><nfse_web_service." + operacao + "Response xmlns=\"Tributario\"><outputXML>" + SecurityElement.Escape(outputXML) + "</outputXML></nfse_web_service." + operacao + "Response></soap:Body></soap:Envelope>";
				}
				catch (Exception ex)
				{
					contexto.Response.StatusCode = 500;
					saida = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault></soap:Body></soap:Envelope>";
				}
				byte[] dados = Encoding.UTF8.GetBytes(saida);
				contexto.Response.ContentType = "text/xml; charset=utf-8";
				contexto.Response.OutputStream.Write(dados, 0, dados.Length);
				contexto.Response.Close();
			}
		}

		private static string Texto(XmlNode no, string tag)
		{
			XmlNodeList lista = ((XmlElement)no).GetElementsByTagName(tag, NAMESPACE);
			return lista.Count > 0 ? lista[0].InnerText : "";
		}

		private static string CpfCnpj(XmlNode no)
		{
			return ((XmlElement)no).GetElementsByTagName("CpfCnpj", NAMESPACE)[0].InnerText;
		}

		private static string Resposta(string raiz, string conteudo)
		{
			return "<" + raiz + " xmlns=\"" + NAMESPACE + "\">" + conteudo + "</" + raiz + ">";
		}

		private static string Mensagem(string codigo, string mensagem, string correcao)
		{
			return "<ListaMensagemRetorno><MensagemRetorno><Codigo>" + codigo + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + (correcao == "" ? "" : "<Correcao>" + correcao + "</Correcao>") + "</MensagemRetorno></ListaMensagemRetorno>";
		}

		private static string CompNfse(Nfse nfse)
		{
			// A cancelled NFS-e is returned here exactly like an active one, with no
			// NfseCancelamento element, unlike the ABRASF 2.01 CompNfse, which carries the
			// cancellation next to the Nfse, so consultas in this stub never show that a note was
			// cancelled.
			return "<CompNfse><Nfse versao=\"2.01\"><InfNfse Id=\"nfse" + nfse.Numero + "\"><Numero>" + nfse.Numero + "</Numero><CodigoVerificacao>" + nfse.CodigoVerificacao
				+ "</CodigoVerificacao><DataEmissao>" + nfse.DataEmissao + "</DataEmissao><DeclaracaoPrestacaoServico>" + nfse.Declaracao + "</DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
		}

		// número dado inteiro (ano + sequência de 11 dígitos) ou só a sequência, como retornaNumeroNfse devolve
		private static int Compara(Nfse nfse, string numero)
		{
			long dado = long.Parse(numero);
			return numero.Trim().Length > 11 ? long.Parse(nfse.Numero).CompareTo(dado) : long.Parse(nfse.Numero.Substring(4)).CompareTo(dado);
		}

		private string Executa(string operacao, XmlDocument pedido)
		{
			XmlElement raiz = pedido.DocumentElement;
			switch (operacao)
			{
				case "RECEPCIONARLOTERPS":
				case "RECEPCIONARLOTERPSSINCRONO":
					return RecepcionaLote(raiz, operacao == "RECEPCIONARLOTERPSSINCRONO");

				case "CONSULTARLOTERPS":
				{
					Lote lote;
					if (!lotes.TryGetValue(Texto(raiz, "Protocolo"), out lote) || lote.Prestador != CpfCnpj(raiz))
						return Resposta("ConsultarLoteRpsResposta", Mensagem("E86", "Número do protocolo de recebimento do lote inexistente.", "Informe o protocolo devolvido no envio do lote."));
					if (lote.Mensagens != null)
						return Resposta("ConsultarLoteRpsResposta", "<Situacao>3</Situacao>" + lote.Mensagens);
					string lista = "";
					foreach (Nfse nfse in lote.Notas)
						lista += CompNfse(nfse);
					return Resposta("ConsultarLoteRpsResposta", "<Situacao>4</Situacao><ListaNfse>" + lista + "</ListaNfse>");
				}

				case "CONSULTARNFSEPORRPS":
					foreach (Nfse nfse in notas)
						if (nfse.Prestador == CpfCnpj(raiz) && long.Parse(nfse.RpsNumero) == long.Parse(Texto(raiz, "Numero"))
							&& nfse.RpsSerie == Texto(raiz, "Serie") && nfse.RpsTipo == Texto(raiz, "Tipo"))
							return Resposta("ConsultarNfseRpsResposta", CompNfse(nfse));
					return Resposta("ConsultarNfseRpsResposta", Mensagem("E92", "RPS não encontrado na base de dados.", "Verifique o número, a série e o tipo do RPS."));

				case "CONSULTARNFSEFAIXA":
				{
					string inicial = Texto(raiz, "NumeroNfseInicial");
					string final = Texto(raiz, "NumeroNfseFinal");
					if (final == "")
						final = inicial;
					string lista = "";
					foreach (Nfse nfse in notas)
						if (nfse.Prestador == CpfCnpj(raiz) && Compara(nfse, inicial) >= 0 && Compara(nfse, final) <= 0)
							lista += CompNfse(nfse);
					if (lista == "")
						return Resposta("ConsultarNfseFaixaResposta", Mensagem("E180", "Nenhuma NFS-e encontrada na faixa informada.", "Verifique a faixa de números."));
					return Resposta("ConsultarNfseFaixaResposta", "<ListaNfse>" + lista + "</ListaNfse>");
				}

				case "CANCELARNFSE":
					foreach (Nfse nfse in notas)
					{
						if (nfse.Prestador != CpfCnpj(raiz) || Compara(nfse, Texto(raiz, "Numero")) != 0)
							continue;
						if (nfse.Cancelada)
							return Resposta("CancelarNfseResposta", Mensagem("E79", "Essa NFS-e já está cancelada.", ""));
						nfse.Cancelada = true;
						return Resposta("CancelarNfseResposta", "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao>" + raiz["Pedido"].OuterXml
							+ "<DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>");
					}
					return Resposta("CancelarNfseResposta", Mensagem("E78", "Número da NFS-e inexistente na base de dados para o prestador.", "Confira o número da NFS-e."));
			}
			throw new InvalidOperationException("Operação desconhecida: " + operacao);
		}

		private string RecepcionaLote(XmlElement raiz, bool sincrono)
		{
			XmlElement loteRps = (XmlElement)raiz.GetElementsByTagName("LoteRps", NAMESPACE)[0];
			Lote lote = new Lote { Prestador = CpfCnpj(loteRps) };
			string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
			int sequencia = 0;
			string repetidos = "";
			foreach (Nfse nfse in notas)
				if (nfse.Prestador == lote.Prestador)
					sequencia++;

			foreach (XmlElement declaracao in loteRps.GetElementsByTagName("InfDeclaracaoPrestacaoServico", NAMESPACE))
			{
				XmlNode rps = declaracao["Rps"]["IdentificacaoRps"];
				Nfse nova = new Nfse { Prestador = lote.Prestador, RpsNumero = rps["Numero"].InnerText, RpsSerie = rps["Serie"].InnerText, RpsTipo = rps["Tipo"].InnerText, DataEmissao = agora, Declaracao = declaracao.OuterXml };
				foreach (Nfse nfse in notas)
					if (nfse.Prestador == nova.Prestador && nfse.RpsNumero == nova.RpsNumero && nfse.RpsSerie == nova.RpsSerie && nfse.RpsTipo == nova.RpsTipo)
						repetidos += " " + nova.RpsNumero + "/" + nova.RpsSerie + " (NFS-e " + nfse.Numero + ")";
				nova.Numero = DateTime.Now.Year + (++sequencia).ToString("D11");
				using (SHA1 sha1 = SHA1.Create())
					nova.CodigoVerificacao = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(nova.Prestador + nova.Numero + nova.Declaracao))).Replace("-", "").Substring(0, 9);
				lote.Notas.Add(nova);
			}

			if (repetidos != "")
				lote.Mensagens = Mensagem("E10", "RPS já informado:" + repetidos + ".", "Envie os RPS com outro número.");
			string protocolo = (lotes.Count + 1).ToString();
			string recebido = "<NumeroLote>" + Texto(loteRps, "NumeroLote") + "</NumeroLote><DataRecebimento>" + agora + "</DataRecebimento>";
			string raizResposta = sincrono ? "EnviarLoteRpsSincronoResposta" : "EnviarLoteRpsResposta";
			if (lote.Mensagens != null)
			{
				lote.Notas.Clear();
				if (sincrono)
					return Resposta(raizResposta, lote.Mensagens);
				lotes[protocolo] = lote;
				return Resposta(raizResposta, recebido + "<Protocolo>" + protocolo + "</Protocolo>" + lote.Mensagens);
			}
			notas.AddRange(lote.Notas);
			lotes[protocolo] = lote;
			// A synchronous batch that succeeds gets no ListaNfse here, only NumeroLote,
			// DataRecebimento and Protocolo, unlike the ABRASF 2.01 EnviarLoteRpsSincronoResposta,
			// which lists the NFS-e issued; in this stub they can only be read back through
			// CONSULTARLOTERPS with that protocol.
			return Resposta(raizResposta, recebido + "<Protocolo>" + protocolo + "</Protocolo>");
		}
	}
}
