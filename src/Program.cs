/*
 * Entry point that chooses a mode from the first argument. With no arguments it opens the main
 * window as a single instance. With a ".pidx" path it reads that index and the configuration, then
 * offers to download the file if the repository lacks it. Any other argument is decompressed.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace lanroRen
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                bool ok;
                // The named mutex is owned at creation, and ok is false if another process already
                // holds it, so a second plain launch stops here.
                Mutex m = new Mutex(true, "lanroRen", out ok);
                if (!ok)
                {
                    MessageBox.Show("Outra instância do aplicativo já se encontra em execução.");
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new Form1());
                // Keeps the mutex reachable until Run returns, so it is not collected and released
                // while the window is open.
                GC.KeepAlive(m);
                return;
            }
            else if (args[0].IndexOf(".pidx") > 0)
            {
                try
                {
                    string[] dadoIndice = Auxiliar.processarIndice(args[0]);
                    string[] dadoSite = Auxiliar.processaConfiguracao();
                    if (string.IsNullOrEmpty(dadoSite[0]) || string.IsNullOrEmpty(dadoSite[1]))
                    {
                        MessageBox.Show("Falha no arquivo de configuração.");
                    }
                    else
                    {
                        // The repository file name is the first two index fields, trimmed and
                        // joined.
                        if (!Auxiliar.arquivoRepositorio(dadoSite[1], dadoIndice[0].Trim() + dadoIndice[1].Trim()))
                        {
                            if (MessageBox.Show("Arquivo não encontrado no repositorio. Fazer download do arquivo?", "Integra - Saúde", MessageBoxButtons.OKCancel) == DialogResult.OK)
                            {
                                Auxiliar.buscaArquivo(dadoSite[1], dadoIndice[0], dadoIndice[0].Trim() + dadoIndice[1], dadoSite[0]);
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    MessageBox.Show(exc.Message);
                }
            }
            else
            {
                // A null or empty result means success. Any other text is shown as the error.
                string retorno = Auxiliar.descompactarArquivo(args[0]);
                if (!string.IsNullOrEmpty(retorno)) MessageBox.Show(retorno);
                else MessageBox.Show("Operação concluída com sucesso. Agora utitlize o programa padrão.");
            }

            Application.Exit();
        }
    }
}
