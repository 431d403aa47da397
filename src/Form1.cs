/*
 * Loads settings from Auxiliar.retornoArquivoConfiguracao, or from config.xml in the program
 * folder when that returns null, and shows three attributes in text boxes; Salvar writes the edits
 * into the same document, saves it through Auxiliar.gravaArquivoConfiguracao and reports the
 * result.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace lanroRen
{
    /// <summary>
    /// Settings window: shows the settings read by the other modes (config.aux, else config.xml)
    /// and saves them encrypted to config.aux.
    /// </summary>
    public partial class Form1 : Form
    {
        /// <summary>
        /// Kept so that Salvar edits the loaded document and saves all other nodes unchanged.
        /// </summary>
        private XmlDocument config;

        public Form1()
        {
            InitializeComponent();

            config = Auxiliar.retornoArquivoConfiguracao();
            if (config == null)
            {
                config = new XmlDocument();
                config.XmlResolver = null;
                config.Load(Auxiliar.pastaPrograma() + "\\config.xml");
            }

            // If an attribute is missing, SelectSingleNode returns null and reading Value throws,
            // so the window fails to open.
            txtSite.Text = config.SelectSingleNode("/Config/Aplicacao/@Site").Value;
            txtDestino.Text = config.SelectSingleNode("/Config/Monitoramento/@Destino").Value;
            txtDiretorio.Text = config.SelectSingleNode("/Config/Restauracao/@Diretorio").Value;
        }

        private void btnSalvar_Click(object sender, EventArgs e)
        {
            config.SelectSingleNode("/Config/Aplicacao/@Site").Value = txtSite.Text;
            config.SelectSingleNode("/Config/Monitoramento/@Destino").Value = txtDestino.Text;
            config.SelectSingleNode("/Config/Restauracao/@Diretorio").Value = txtDiretorio.Text;

            if (Auxiliar.gravaArquivoConfiguracao(config))
                lblStatus.Text = "Configuração gravada com sucesso.";
            else
                lblStatus.Text = "Falha ao gravar a configuração.";
        }
    }
}
