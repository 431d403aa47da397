/*
 * Drives the settings window and the Auxiliar helpers against a Python HTTP service that one
 * ServicoAssinatura starts for the whole class. Each test uses a fresh temp folder, starts without
 * config.aux, and learns what was opened from the file named by XDG_OPEN_LOG. The tests cover
 * saving and rereading settings, downloading and opening an indexed document, service errors, and
 * archive unpacking.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Xunit;

// Every test reads and writes config.aux beside lanroRen.exe, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace lanroRen.Tests
{
    /// <summary>Starts the stand-in AssinaturaDigital service (stubs/) on a free loopback port.</summary>
    public class ServicoAssinatura : IDisposable
    {
        /// <summary>
        /// Folder passed to the script as its document store; a test puts 42.pdf here before asking
        /// the service for code 42.
        /// </summary>
        public readonly string Documentos = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly string Site;
        readonly Process processo;

        public ServicoAssinatura()
        {
            Directory.CreateDirectory(Documentos);
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            int porta = ((IPEndPoint)livre.LocalEndpoint).Port;
            livre.Stop();
            Site = "http://127.0.0.1:" + porta;

            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            // Putting the stubs folder first on PATH, with the Unix ':' separator, makes commands
            // started by the program resolve there before system ones.
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
            processo = Process.Start(new ProcessStartInfo("python3", "\"" + stubs + "/assinatura_digital.py\" " + porta + " \"" + Documentos + "\"") { UseShellExecute = false });
            // Polls up to 50 times, 100 ms apart (about 5 s), and returns once a connection
            // succeeds; on timeout it still returns without error.
            for (int i = 0; i < 50; i++)
            {
                try { new TcpClient("127.0.0.1", porta).Close(); return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            processo.Kill();
            Directory.Delete(Documentos, true);
        }
    }

    public class JobTests : IClassFixture<ServicoAssinatura>, IDisposable
    {
        readonly ServicoAssinatura servico;
        readonly string pasta = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string abertos;

        public JobTests(ServicoAssinatura servico)
        {
            this.servico = servico;
            Directory.CreateDirectory(pasta);
            abertos = Path.Combine(pasta, "abertos.log");
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", abertos);
            // The program is started from its own folder, where config.xml ships and config.aux is written.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Runs after the directory change, so the relative name points into the program folder
            // and each test starts without saved settings.
            File.Delete("config.aux");
        }

        public void Dispose()
        {
            // Uses the full path because a test may have moved CurrentDirectory, as the window
            // test does.
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.aux"));
            Directory.Delete(pasta, true);
        }

        /// <summary>
        /// Uses the shipped config.xml as a template, overwrites the three attributes the program
        /// reads, and fails the test if saving returns false.
        /// </summary>
        static void gravaConfiguracao(string site, string destino, string diretorio)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load("config.xml");
            doc.SelectSingleNode("/Config/Aplicacao/@Site").Value = site;
            doc.SelectSingleNode("/Config/Monitoramento/@Destino").Value = destino;
            doc.SelectSingleNode("/Config/Restauracao/@Diretorio").Value = diretorio;
            Assert.True(Auxiliar.gravaArquivoConfiguracao(doc));
        }

        /// <summary>
        /// Arguments alternate entry name and text: criaZip("a.txt", "A") makes one entry a.txt
        /// holding A; an odd count indexes past the array.
        /// </summary>
        string criaZip(params string[] nomesEConteudos)
        {
            string zip = Path.Combine(pasta, Path.GetRandomFileName() + ".zip");
            using (ZipArchive arquivo = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
                for (int i = 0; i < nomesEConteudos.Length; i += 2)
                    using (StreamWriter sw = new StreamWriter(arquivo.CreateEntry(nomesEConteudos[i]).Open()))
                        sw.Write(nomesEConteudos[i + 1]);
            return zip;
        }

        // What the stand-in xdg-open was last asked to open.
        string aberto()
        {
            // The opening happens in another process, so this polls up to 5 s for a non-empty log;
            // deleting it afterwards makes the next call wait for a new entry.
            for (int i = 0; i < 50 && (!File.Exists(abertos) || new FileInfo(abertos).Length == 0); i++) Thread.Sleep(100);
            string caminho = File.ReadAllText(abertos).Trim();
            File.Delete(abertos);
            return caminho;
        }

        // The main window.

        [Fact]
        public void Janela_grava_configuracao_que_os_outros_modos_leem()
        {
            string restauro = Path.Combine(pasta, "restauro");
            // Started from another folder, the window still reads and writes the settings beside lanroRen.exe.
            Environment.CurrentDirectory = pasta;
            using (Form1 janela = new Form1())
            {
                janela.Show();
                // Empty because config.aux was deleted and the shipped config.xml has an empty
                // Site.
                Assert.Equal("", janela.Controls["txtSite"].Text);
                janela.Controls["txtSite"].Text = "http://127.0.0.1:1";
                janela.Controls["txtDestino"].Text = pasta;
                janela.Controls["txtDiretorio"].Text = restauro;
                ((Button)janela.Controls["btnSalvar"]).PerformClick();
                Assert.Equal("Configuração gravada com sucesso.", janela.Controls["lblStatus"].Text);
            }

            // processaConfiguracao returns site then repository; unpacking returns an empty string
            // on success and puts a.txt in the restore folder saved by the window.
            Assert.Equal(new[] { "http://127.0.0.1:1", pasta }, Auxiliar.processaConfiguracao());
            Assert.Equal("", Auxiliar.descompactarArquivo(criaZip("a.txt", "A")));
            Assert.True(File.Exists(Path.Combine(restauro, "a.txt")));
            using (Form1 janela = new Form1())
                Assert.Equal(restauro, janela.Controls["txtDiretorio"].Text);
        }

        [Fact]
        public void Janela_avisa_quando_nao_consegue_gravar()
        {
            // A folder named config.aux makes the save fail; finally removes it so Dispose and
            // later tests are not blocked.
            Directory.CreateDirectory("config.aux");
            try
            {
                using (Form1 janela = new Form1())
                {
                    janela.Show();
                    ((Button)janela.Controls["btnSalvar"]).PerformClick();
                    Assert.Equal("Falha ao gravar a configuração.", janela.Controls["lblStatus"].Text);
                }
            }
            finally { Directory.Delete("config.aux"); }
        }

        // Open an indexed document, as Program.Main joins the calls.

        [Fact]
        public void Indice_baixa_documento_ausente_e_depois_abre_do_repositorio()
        {
            byte[] documento = new byte[10000];
            // A fixed seed gives the same 10000 bytes on every run for the byte-for-byte check.
            new Random(7).NextBytes(documento);
            File.WriteAllBytes(Path.Combine(servico.Documentos, "42.pdf"), documento);
            string repositorio = Path.Combine(pasta, "repo");
            Directory.CreateDirectory(repositorio);
            gravaConfiguracao(servico.Site, repositorio, "");
            string pidx = Path.Combine(pasta, "doc.pidx");
            File.WriteAllText(pidx, "<indice><ARQUIVO>42</ARQUIVO><EXTENSAO>.pdf</EXTENSAO></indice>");

            string[] dadoIndice = Auxiliar.processarIndice(pidx);
            string[] dadoSite = Auxiliar.processaConfiguracao();
            // 42.pdf is not yet in the repository, so this returns false and the caller must
            // download it.
            Assert.False(Auxiliar.arquivoRepositorio(dadoSite[1], dadoIndice[0].Trim() + dadoIndice[1].Trim()));
            // Arguments are repository, code, file name and site; the file is saved under the
            // repository and then opened.
            Auxiliar.buscaArquivo(dadoSite[1], dadoIndice[0], dadoIndice[0].Trim() + dadoIndice[1], dadoSite[0]);

            string gravado = Path.Combine(repositorio, "42.pdf");
            Assert.Equal(documento, File.ReadAllBytes(gravado));
            Assert.Equal(gravado, aberto());

            // Now that the file is present, it is opened straight from the repository with no
            // download.
            Assert.True(Auxiliar.arquivoRepositorio(dadoSite[1], dadoIndice[0].Trim() + dadoIndice[1].Trim()));
            Assert.Equal(gravado, aberto());
        }

        [Fact]
        public void Indice_de_codigo_desconhecido_traz_o_erro_do_servico()
        {
            // The service's message for an unknown code arrives wrapped in
            // TargetInvocationException, and no file is left behind.
            Exception erro = Assert.Throws<TargetInvocationException>(() => Auxiliar.buscaArquivo(pasta, "999", "999.pdf", servico.Site));
            Assert.Contains("Documento 999 não encontrado.", erro.InnerException.Message);
            Assert.False(File.Exists(Path.Combine(pasta, "999.pdf")));
        }

        // Unpack an archive.

        [Fact]
        public void Descompactar_poe_o_caminho_base_do_ptxt_nas_entradas()
        {
            string restauro = Path.Combine(pasta, "restauro");
            gravaConfiguracao("", "", restauro);

            // base.ptxt names the new base path; its line break is dropped and the orig prefix is
            // replaced, so orig/sub/b.txt becomes novo/sub/b.txt.
            Assert.Equal("", Auxiliar.descompactarArquivo(criaZip("base.ptxt", "novo\r\n", "orig/a.txt", "A", "orig/sub/b.txt", "B")));

            Assert.Equal("A", File.ReadAllText(Path.Combine(restauro, "novo/a.txt")));
            Assert.Equal("B", File.ReadAllText(Path.Combine(restauro, "novo/sub/b.txt")));
            Assert.False(Directory.Exists(Path.Combine(restauro, "orig")));
        }

        [Fact]
        public void Descompactar_recusa_entrada_fora_do_diretorio()
        {
            string restauro = Path.Combine(pasta, "restauro");
            gravaConfiguracao("", "", restauro);

            // ../fora.txt would resolve to the parent of restauro; the entry is refused with a
            // message and nothing is written there.
            Assert.Equal("Entrada fora do diretório de destino: ../fora.txt", Auxiliar.descompactarArquivo(criaZip("../fora.txt", "x")));
            Assert.False(File.Exists(Path.Combine(pasta, "fora.txt")));
        }
    }
}
