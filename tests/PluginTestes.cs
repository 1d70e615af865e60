/*
 * Exercises plugin_sollemex2 end to end and checks its conversions. xUnit builds a new
 * PluginTestes for each Fact, so the constructor's fresh Servidor and the Dispose that stops it
 * give every test its own server state, which is why tests that query a lot first send one.
 * Operation tests call through the IPluginSolucao reference and read single fields of the returned
 * XML with Valor. Conversion tests call the Converte... methods on a second instance and inspect
 * the nfse_sollemex objects. The last group checks branches driven by company configuration and by
 * refusals from the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using plugins;
using Prefeitura;
using Xunit;

namespace tests
{
	// Cada teste tem a sua prefeitura (stand-in) numa porta livre de localhost e chama o plugin
	// pelo IPluginSolucao, como o integrador, com os pedidos de stubs/Integrador/exemplos.
	public class PluginTestes : IDisposable
	{
		private const string EMPRESA = "11222333000181";
		/// <summary>
		/// CNPJ of lote-empresa-sincrona.xml's company; the last two tests expect its lots to go by
		/// the synchronous send and its note numbers to come back whole.
		/// </summary>
		private const string EMPRESA_SINCRONA = "99888777000166";

		/// <summary>
		/// plugin is typed as the interface so operations are called the way the integrador calls
		/// them; conversor is typed as the class because the Converte... methods are not on
		/// IPluginSolucao.
		/// </summary>
		private readonly IPluginSolucao plugin = new plugin_sollemex2();
		private readonly plugin_sollemex2 conversor = new plugin_sollemex2();
		private readonly X509Certificate2 certificado = new X509Certificate2(Arquivo("teste.pfx"), "1234");
		private readonly Servidor prefeitura;
		private readonly string url;

		public PluginTestes()
		{
			// Port 0 makes the system choose a free loopback port; the listener is stopped at
			// once, only to learn that number and free it for the Servidor.
			TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
			livre.Start();
			int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
			livre.Stop();
			prefeitura = new Servidor(porta);
			url = "http://localhost:" + porta + "/servlet/anfse_web_service";
		}

		public void Dispose()
		{
			// Runs after every test, so no server outlives the test that started it.
			prefeitura.Para();
		}

		private static string Arquivo(string nome)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, nome);
		}

		private static T Le<T>(string nome)
		{
			using (StreamReader leitor = new StreamReader(Arquivo(nome)))
				return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
		}

		// texto do primeiro elemento tag da resposta, null quando não há
		private static string Valor(string xml, string tag)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(xml);
			// The "*" namespace matches the local name in any namespace, so this works whether or
			// not the reply declares the NFS-e namespace; only the first match in document order
			// counts.
			XmlNodeList lista = doc.GetElementsByTagName(tag, "*");
			return lista.Count > 0 ? lista[0].InnerText : null;
		}

		private string EnviaLote(string nome)
		{
			string resposta = "";
			plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(nome), url, certificado, ref resposta);
			return resposta;
		}

		private string ConsultaLote(string cnpj, string protocolo)
		{
			// Overwrites the CNPJ and protocol of the consulta-lote.xml template, so one file
			// serves both companies and any protocol.
			BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("consulta-lote.xml");
			envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
			envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
			string resposta = "";
			plugin.BeltaroConsultarLoteRps(envio, url, certificado, ref resposta);
			return resposta;
		}

		private string Cancela()
		{
			string resposta = "";
			plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>("cancelamento.xml"), url, certificado, ref resposta);
			return resposta;
		}

		// Um teste por operação

		[Fact]
		public void Versao()
		{
			string versao = "";
			plugin.Versao(ref versao);
			Assert.Equal("13", versao);
		}

		[Fact]
		public void RetornaURLs()
		{
			string producao = "", homologacao = "";
			plugin.RetornaURLs(ref producao, ref homologacao);
			Assert.StartsWith("https://", producao);
			Assert.Contains("homologacao", homologacao);
		}

		[Fact]
		public void EnviarLoteRps_devolve_o_protocolo()
		{
			string resposta = EnviaLote("lote.xml");
			// On the test's fresh server the first lot sent is expected to get protocol 1.
			Assert.Equal("1", Valor(resposta, "NumeroLote"));
			Assert.Equal("1", Valor(resposta, "Protocolo"));

			// sem certificado o envio por https segue até a rede (aqui, uma porta fechada)
			Assert.Throws<WebException>(() => plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"), "https://localhost:1/", null, ref resposta));
		}

		[Fact]
		public void EnviarLoteRpsSincrono_devolve_o_protocolo()
		{
			string resposta = "";
			plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("lote-sincrono.xml"), url, certificado, 1, 1, ref resposta);
			Assert.Equal("2", Valor(resposta, "NumeroLote"));
			Assert.Equal("1", Valor(resposta, "Protocolo"));
		}

		[Fact]
		public void ConsultarLoteRps_devolve_situacao_4_e_a_nfse()
		{
			// The server starts empty for each test, so the lot must be sent first for protocol 1
			// to exist.
			EnviaLote("lote.xml");
			string resposta = ConsultaLote(EMPRESA, "1");
			Assert.Equal("4", Valor(resposta, "Situacao"));
			Assert.Equal("1", Valor(resposta, "Numero"));
			Assert.Equal("A", Valor(resposta, "Serie"));
		}

		[Fact]
		public void ConsultarNfseRps_devolve_a_nfse_do_rps()
		{
			EnviaLote("lote.xml");
			string resposta = "";
			plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consulta-rps.xml"), url, certificado, ref resposta);
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(resposta);
			XmlNodeList numeros = doc.GetElementsByTagName("Numero", "*");
			// These are the first two Numero elements in document order, whatever their parents.
			Assert.Equal("2", numeros[0].InnerText);
			Assert.Equal("2", numeros[1].InnerText);
		}

		[Fact]
		public void ConsultarNfse_devolve_a_nfse_da_faixa()
		{
			EnviaLote("lote.xml");
			string resposta = "";
			plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>("consulta-faixa.xml"), url, certificado, ref resposta);
			// Only this reply is expected to begin with an XML declaration; EnvioSincrono_sim...
			// uses the same mark to tell a synchronous send from the plain one.
			Assert.StartsWith("<?xml", resposta);
			Assert.Equal("2", Valor(resposta, "Numero"));
		}

		[Fact]
		public void CancelarNfse_confirma_o_cancelamento()
		{
			EnviaLote("lote.xml");
			string resposta = Cancela();
			Assert.Equal("1", Valor(resposta, "Numero"));
			Assert.NotNull(Valor(resposta, "DataHora"));
		}

		// Regras da conversão do lote

		[Fact]
		public void Conversao_do_servico()
		{
			BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
			nfsetipos.tcDadosServico exportacao = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico;
			// The first RPS becomes ExigibilidadeISS 4 with country 0249, the second gets
			// CodigoMunicipio 5103403, and ComplementoServicos holds one empty service, fewer than
			// the RPS in the lot; the conversion must still run with all of this.
			exportacao.ExigibilidadeISS = 4;
			exportacao.CodigoPais = "0249";
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = 5103403;
			envio.ComplementoServicos = new ComplementoServico[] { new ComplementoServico { Servico = new nfsetipos.tcDadosServico() } };

			nfse_sollemex.tcDeclaracaoPrestacaoServico[] lista = conversor.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps;
			nfse_sollemex.tcDadosServico retido = lista[0].InfDeclaracaoPrestacaoServico.Servico;
			nfse_sollemex.tcDadosServico foraDoMunicipio = lista[1].InfDeclaracaoPrestacaoServico.Servico;

			Assert.True(retido.ResponsavelRetencaoSpecified);
			Assert.Equal(1, retido.ResponsavelRetencao);
			Assert.False(foraDoMunicipio.ResponsavelRetencaoSpecified);

			Assert.False(retido.Valores.AliquotaSpecified || retido.Valores.ValorIssSpecified);
			Assert.True(foraDoMunicipio.Valores.AliquotaSpecified && foraDoMunicipio.Valores.ValorIssSpecified);

			Assert.True(foraDoMunicipio.MunicipioIncidenciaSpecified);
			Assert.Equal(5103403, foraDoMunicipio.MunicipioIncidencia);
			Assert.False(retido.MunicipioIncidenciaSpecified);

			Assert.Equal("0249", retido.CodigoPais);
			Assert.Null(foraDoMunicipio.CodigoPais);
			// The envelope is converted again, so each call reads the current values rather than
			// anything cached from the first conversion.
			exportacao.CodigoPais = null;
			Assert.Equal("1058", conversor.ConverteEnviarLoteRpsEnvio(envio).LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoPais);
		}

		[Fact]
		public void Conversao_do_tomador()
		{
			nfse_sollemex.tcDeclaracaoPrestacaoServico[] lista = conversor.ConverteEnviarLoteRpsEnvio(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml")).LoteRps.ListaRps;
			nfse_sollemex.tcDadosTomador identificado = lista[0].InfDeclaracaoPrestacaoServico.Tomador;
			nfse_sollemex.tcDadosTomador semRazaoSocial = lista[1].InfDeclaracaoPrestacaoServico.Tomador;

			Assert.Equal("Comercio de Graos Serra Azul Ltda", identificado.RazaoSocial);
			// The second RPS of lote.xml is expected to get this fixed name.
			Assert.Equal("CONSUMIDOR NAO IDENTIFICADO", semRazaoSocial.RazaoSocial);
			Assert.Equal("131234567", identificado.IdentificacaoTomador.InscricaoEstadual);
			Assert.Null(semRazaoSocial.IdentificacaoTomador.InscricaoEstadual);
		}

		[Fact]
		public void Conversao_da_faixa_mantem_o_numero_final()
		{
			nfse_sollemex.ConsultarNfseFaixaEnvioFaixa faixa = conversor.ConverteConsultarNfseEnvio(Le<BeltaroConsultarNfseEnvio>("consulta-faixa.xml")).Faixa;
			Assert.Equal("2", faixa.NumeroNfseInicial);
			Assert.Equal("3", faixa.NumeroNfseFinal);
		}

		[Fact]
		public void Lote_rejeitado_pelo_schema_nao_e_enviado()
		{
			BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("lote.xml");
			// An empty Discriminacao breaks the schema, so validation must throw before anything
			// is posted. The later query of protocol 1 still gets E86, the code an empty server
			// gives in Recusas_da_prefeitura_voltam_em_ListaMensagemRetorno.
			envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = "";
			string resposta = "";
			// ThrowsAny accepts XmlSchemaException and any subclass of it, such as
			// XmlSchemaValidationException.
			Exception erro = Assert.ThrowsAny<XmlSchemaException>(() => plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta));
			Assert.Contains("Discriminacao", erro.Message);
			Assert.Equal("E86", Valor(ConsultaLote(EMPRESA, "1"), "Codigo"));
		}

		// Desvios de que as operações dependem

		[Fact]
		public void EnvioSincrono_sim_envia_o_lote_pelo_envio_sincrono()
		{
			Assert.StartsWith("<?xml", EnviaLote("lote-empresa-sincrona.xml"));
			// lote.xml's company uses the plain send, whose reply starts directly with the
			// EnviarLoteRpsResposta element.
			Assert.StartsWith("<EnviarLoteRpsResposta", EnviaLote("lote.xml"));
		}

		[Fact]
		public void Recusas_da_prefeitura_voltam_em_ListaMensagemRetorno()
		{
			// With no lot sent yet, protocol 1 is expected to come back as Situacao 3 with error
			// E86.
			string resposta = ConsultaLote(EMPRESA, "1");
			Assert.Equal("3", Valor(resposta, "Situacao"));
			Assert.Equal("E86", Valor(resposta, "Codigo"));

			plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consulta-rps.xml"), url, certificado, ref resposta);
			Assert.Equal("E92", Valor(resposta, "Codigo"));

			// The same lot sent twice: the second send gets E10 and no Protocolo, and querying
			// protocol 2 gives E10 as well.
			EnviaLote("lote.xml");
			resposta = EnviaLote("lote.xml");
			Assert.Equal("E10", Valor(resposta, "Codigo"));
			Assert.Null(Valor(resposta, "Protocolo"));
			Assert.Equal("E10", Valor(ConsultaLote(EMPRESA, "2"), "Codigo"));

			// The synchronous send of an already-sent lot is expected to give E10 too.
			plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>("lote.xml"), url, certificado, 1, 1, ref resposta);
			Assert.Equal("E10", Valor(resposta, "Codigo"));
			Assert.Null(Valor(resposta, "Protocolo"));

			// The first cancel succeeds; cancelling the same note again gives E79.
			Cancela();
			Assert.Equal("E79", Valor(Cancela(), "Codigo"));
		}

		[Fact]
		public void NumeroNotaPrefeitura_sim_devolve_o_numero_inteiro()
		{
			EnviaLote("lote-empresa-sincrona.xml");
			// The expected number is the four-digit current year followed by the 11-digit number
			// 1, 15 characters in all.
			Assert.Equal(DateTime.Now.Year + "00000000001", Valor(ConsultaLote(EMPRESA_SINCRONA, "1"), "Numero"));
		}
	}
}
