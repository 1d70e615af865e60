// STAND-IN: parte da biblioteca comum do integrador Beltaro (nfsecomum), que não acompanha este projeto:
// o contrato dos plugins (IPluginSolucao), os envelopes de pedido Beltaro...Envio, o log do integrador,
// o assinador XML-DSig e o validador de schema. Só o que o plugin_sollemex2 chama.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using nfsetipos;

namespace nfsecomum
{
	public interface IPluginSolucao
	{
		void Versao(ref string versao);
		void RetornaURLs(ref string producao, ref string homologacao);
		void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
		void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
		void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
	}

	public class BeltaroEnviarLoteRpsEnvio
	{
		public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
		public ComplementoLote ComplementoLote;
		public ComplementoRps[] ComplementoRps;
		public ComplementoServico[] ComplementoServicos;
	}

	public class ComplementoLote
	{
		public tcDadosPrestador DadosPrestador;
	}

	public class ComplementoRps
	{
		public tcIdentificacaoRps IdentificacaoRps;
		public string InscricaoEstadualTomador;
	}

	public class ComplementoServico
	{
		public tcDadosServico Servico;
	}

	public class BeltaroConsultarLoteRpsEnvio
	{
		public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
	}

	public class BeltaroConsultarNfseRpsEnvio
	{
		public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
	}

	public class BeltaroConsultarNfseEnvio
	{
		public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
	}

	public class BeltaroCancelarNfseEnvio
	{
		public CancelarNfseEnvio CancelarNfseEnvio;
	}

	/// <summary>
	/// Log do integrador: cada linha, com data e hora, vai para integrador.log na pasta do programa.
	/// </summary>
	public static class Log
	{
		private static readonly object trava = new object();

		public static void WriteLine(string linha)
		{
			lock (trava)
				File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "integrador.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
		}
	}

	/// <summary>
	/// Assinatura XML-DSig (RSA-SHA1, transformações enveloped e C14N, certificado X509 no KeyInfo).
	/// Para cada elemento tag (só os que têm o filho tagAssinada, quando informado) assina esse filho,
	/// ou o próprio tag; a Signature vai dentro do tag quando tagAssinada é informado, senão no pai do tag.
	/// </summary>
	public static class AssinadorXml
	{
		private class AssinaturaElemento : SignedXml
		{
			private readonly XmlElement elemento;

			public AssinaturaElemento(XmlDocument doc, XmlElement elemento) : base(doc)
			{
				this.elemento = elemento;
			}

			// a referência "#" + Id aponta sempre o elemento assinado, mesmo quando ele não tem Id
			public override XmlElement GetIdElement(XmlDocument doc, string id)
			{
				return elemento;
			}
		}

		public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagAssinada, ref XmlDocument doc)
		{
			List<XmlElement> elementos = new List<XmlElement>();
			foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*"))
				elementos.Add(elemento);

			foreach (XmlElement elemento in elementos)
			{
				XmlElement assinado = tagAssinada == null ? elemento : null;
				foreach (XmlNode filho in elemento.ChildNodes)
					if (tagAssinada != null && filho.LocalName == tagAssinada)
						assinado = (XmlElement)filho;
				if (assinado == null)
					continue;

				AssinaturaElemento assinatura = new AssinaturaElemento(doc, assinado);
				assinatura.SigningKey = certificado.GetRSAPrivateKey();
				assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
				assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;

				Reference referencia = new Reference("#" + assinado.GetAttribute(atributoId));
				referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
				referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
				referencia.AddTransform(new XmlDsigC14NTransform());
				assinatura.AddReference(referencia);

				assinatura.KeyInfo = new KeyInfo();
				assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
				assinatura.ComputeSignature();

				XmlNode destino = tagAssinada != null ? elemento : elemento.ParentNode;
				destino.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
			}
		}
	}

	/// <summary>
	/// Validação de um XML contra um schema da pasta Schemas do programa; lança exceção com todos os erros.
	/// </summary>
	public static class ValidadorXml
	{
		public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
		{
			List<string> erros = new List<string>();
			doc.Schemas = new XmlSchemaSet();
			doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schemas", arquivoXsd));
			doc.Validate((origem, e) => erros.Add(e.Message));
			if (erros.Count > 0)
				throw new XmlSchemaValidationException("XML rejeitado pelo schema " + arquivoXsd + ":\r\n" + string.Join("\r\n", erros));
		}
	}
}
