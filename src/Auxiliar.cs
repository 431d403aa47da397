/*
 * Compiles a SOAP client at run time from WSDL text and uses it to download a document, which it
 * inflates when possible, writes to disk and opens with the desktop's program. Settings come from
 * an encrypted config.aux beside the executable when that file can be read and decrypted,
 * otherwise from config.xml; settings can also be written back through TripleDES and Base64. A zip
 * restore reads its destination from the same settings and may rewrite entry paths from a prefix
 * stored in the first entry. It checks each entry's resolved path before extracting it.
 * WebServiceAccessor needs AssemblyFromWsdl, directly or through the string constructor, before
 * CreateInstance, because that call sets the compiled assembly.
 */
using System;
using System.IO;
using System.Xml;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Net;
using Ionic.Zip;
using Ionic.Zlib;
using System.Diagnostics;
using System.Reflection;

namespace lanroRen
{
    /// <summary>
    /// Turns WSDL text into a proxy compiled in memory. The generated classes sit in namespace
    /// DynamicProxy.WebServiceAccessor, which CreateInstance puts in front of the short type name.
    /// </summary>
    public class WebServiceAccessor
    {
        /// <summary>
        /// Passed to ServiceDescriptionImporter.ProtocolName. It only affects a proxy compiled
        /// after it is set; the string constructor compiles at once with "Soap".
        /// </summary>
        private string _protocolName = "Soap";
        public string ProtocolName
        {
            get { return _protocolName; }
            set { _protocolName = value; }
        }
        
        /// <summary>
        /// Null until AssemblyFromWsdl succeeds. CreateInstance dereferences it, so calling that
        /// first throws NullReferenceException.
        /// </summary>
        private Assembly _ass = null;
        public Assembly Assembly
        {
            get { return _ass; }
        }

        /// <summary>
        /// Holds the generated C# source of the latest import. It is assigned before compiling, so
        /// it keeps that source even when the build then fails.
        /// </summary>
        private string _srcWSProxy = string.Empty;
        public string SrcWSProxy
        {
            get { return _srcWSProxy; }
        }

        #region Constructor
        public WebServiceAccessor() { }

        /// <summary>
        /// Resolves the source through GetWsdl and compiles at once, so any network, file, parse or
        /// build failure escapes from the constructor.
        /// </summary>
        public WebServiceAccessor(string wsdlSourceName)
        {
            AssemblyFromWsdl(GetWsdl(wsdlSourceName));
        }

        /// <summary>
        /// Decodes the whole response body as UTF-8, whatever charset the server declares.
        /// </summary>
        public string WsdlFromUrl(string url)
        {
            WebRequest req = WebRequest.Create(url);
            WebResponse resp = req.GetResponse();
            System.IO.Stream str = resp.GetResponseStream();
            System.Text.Encoding enc = System.Text.Encoding.GetEncoding("utf-8");
            System.IO.StreamReader sr = new System.IO.StreamReader(str, enc);
            var strWsdl = sr.ReadToEnd();
            sr.Close();
            resp.Close();
            return strWsdl;
        }

        public string GetWsdl(string source)
        {
            if (source.StartsWith("<?xml version"))
                return source;
            else if (source.StartsWith("http://") || source.StartsWith("https://"))
                return WsdlFromUrl(source);
            return WsdlFromFile(source);
        }

        /// <summary>
        /// Reads the file only when its extension is exactly ".wsdl", compared case-sensitively;
        /// any other path throws.
        /// </summary>
        public string WsdlFromFile(string fileFullPathName)
        {
            System.IO.FileInfo fInfo = new System.IO.FileInfo(fileFullPathName);
            if (fInfo.Extension == ".wsdl")
            {
                System.IO.FileStream fs = new System.IO.FileStream(fileFullPathName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.StreamReader sr = new System.IO.StreamReader(fs);
                char[] data = new char[fs.Length];
                sr.ReadBlock(data, 0, (int)fs.Length);
                sr.Close();
                return new string(data);
            }

            throw new Exception("This is no a wsdl file");
        }
        #endregion
        
        public Assembly AssemblyFromWsdl(string strWsdl)
        {
            System.IO.StringReader sr = new System.IO.StringReader(strWsdl);
            XmlTextReader tr = new XmlTextReader(sr);
            // Setting the resolver to null stops the reader from fetching external DTDs or
            // entities that the WSDL references.
            tr.XmlResolver = null;
            //Import WSDL to ServiceDescription
            System.Web.Services.Description.ServiceDescription sd = System.Web.Services.Description.ServiceDescription.Read(tr);
            tr.Close();
            //Generate a proxy client
            System.CodeDom.CodeNamespace cn = new System.CodeDom.CodeNamespace("DynamicProxy.WebServiceAccessor");
            System.Web.Services.Description.ServiceDescriptionImporter sdi = new System.Web.Services.Description.ServiceDescriptionImporter();
            sdi.AddServiceDescription(sd, null, null);
            sdi.ProtocolName = _protocolName;
            // Fills cn with the proxy classes; the warnings that Import returns are not checked.
            sdi.Import(cn, null);

            //Generate Souce code of the proxy
            Microsoft.CSharp.CSharpCodeProvider cscp = new Microsoft.CSharp.CSharpCodeProvider();
            System.CodeDom.Compiler.ICodeGenerator icg = cscp.CreateGenerator();
            System.Text.StringBuilder strbuilder = new System.Text.StringBuilder();
            System.IO.StringWriter sw = new System.IO.StringWriter(strbuilder);
            // Emits the CodeDOM namespace as C# text, which is both kept in _srcWSProxy and
            // compiled below.
            icg.GenerateCodeFromNamespace(cn, sw, null);
            _srcWSProxy = strbuilder.ToString();
            sw.Close();

            //Compiler proxy code into an assembly
            System.CodeDom.Compiler.CompilerParameters cp = new System.CodeDom.Compiler.CompilerParameters();
            cp.ReferencedAssemblies.Add("System.dll");
            cp.ReferencedAssemblies.Add("System.Xml.dll");
            cp.ReferencedAssemblies.Add("System.Web.Services.dll");
            cp.GenerateExecutable = false;
            // No DLL is written to disk; the compiled assembly is loaded into the running process.
            cp.GenerateInMemory = true;
            cp.IncludeDebugInformation = false;

            System.CodeDom.Compiler.ICodeCompiler icc = cscp.CreateCompiler();
            System.CodeDom.Compiler.CompilerResults cr = icc.CompileAssemblyFromSource(cp, _srcWSProxy);
            // The Errors collection also holds warnings, so any diagnostic at all raises this
            // exception, which reports only the count.
            if (cr.Errors.Count > 0)
            {
                throw new Exception(string.Format("Build failed: {0} errors", cr.Errors.Count));
            }
            
            // Assigns and returns in one step, so later CreateInstance calls use the most recently
            // compiled assembly.
            return _ass = cr.CompiledAssembly;
        }

        public object CreateInstance(string objTypeName)
        {
            // GetType returns null for an unknown name, and Activator.CreateInstance then throws
            // ArgumentNullException.
            Type type = _ass.GetType("DynamicProxy.WebServiceAccessor." + objTypeName);
            return Activator.CreateInstance(type);
        }

        public object Invoke(object obj, string methodName, params object[] args)
        {
            // GetMethod by name alone throws AmbiguousMatchException when the proxy has overloads
            // of that name and returns null when none exists. The args must convert to the
            // parameter types; buscaArquivo, for example, passes an int and the literal 1.
            var target = obj.GetType().GetMethod(methodName);
            return target.Invoke(obj, args);
        }
    }

    class Auxiliar
    {
        /// <summary>
        /// Inflates a zlib-framed buffer 4096 bytes at a time until Read returns zero. Input
        /// without a valid zlib header throws, and buscaArquivo relies on that to fall back to the
        /// raw bytes.
        /// </summary>
        public static byte[] descomprimeArquivo(byte[] array)
        {
            byte[] buffer = new byte[4096];

            ZlibStream zlibStream = new ZlibStream(new MemoryStream(array), CompressionMode.Decompress);

            MemoryStream memoryStream = new MemoryStream();

            while (true)
            {
                int bytesTransferred = zlibStream.Read(buffer, 0, buffer.Length);
                if (bytesTransferred <= 0)
                    break;
                memoryStream.Write(buffer, 0, bytesTransferred);
            }

            zlibStream.Close();
            return memoryStream.ToArray();           
        }

        /// <summary>
        /// Returns [ARQUIVO, EXTENSAO] as the inner text of children of the root indice element. A
        /// missing root or child throws NullReferenceException.
        /// </summary>
        public static string[] processarIndice(string fileName)
        {
            string[] vetorArquivo = new string[2];
            
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
                        
            doc.Load(fileName);

            XmlNode config = doc.SelectSingleNode("/indice");

            vetorArquivo[0] = config["ARQUIVO"].InnerText;
            vetorArquivo[1] = config["EXTENSAO"].InnerText;

            return vetorArquivo;
        }

        /// <summary>
        /// Returns [Site attribute of /Config/Aplicacao, Destino attribute of
        /// /Config/Monitoramento]; a missing node or attribute throws NullReferenceException.
        /// </summary>
        public static string[] processaConfiguracao()
        {
            string[] vetorConfiguracao = new string[2];
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // retornoArquivoConfiguracao runs twice here, reading and decrypting config.aux each
            // time. A null result, from a missing or unreadable file, falls back to plain
            // config.xml.
            if (retornoArquivoConfiguracao() != null)
            {
                doc = retornoArquivoConfiguracao();
            }
            else
            {
                doc.Load(pastaPrograma() + "\\config.xml");
            }

            XmlNode config = doc.SelectSingleNode("/Config/Aplicacao");

            vetorConfiguracao[0] = config.Attributes["Site"].InnerText;

            XmlNode confMonitoramento = doc.SelectSingleNode("/Config/Monitoramento");

            vetorConfiguracao[1] = confMonitoramento.Attributes["Destino"].InnerText;
           
            return vetorConfiguracao;

        }

        /// <summary>
        /// Builds the expected path from the trimmed folder, the platform separator and the name,
        /// then compares it with each entry of GetFiles by exact, case-sensitive string equality.
        /// The first match is opened and true is returned; false means nothing was opened.
        /// </summary>
        public static bool arquivoRepositorio(string diretorioPadrao, string nomeArquivo)
        {
            bool retorno = false;
            string arquivo = diretorioPadrao.Trim()+Path.DirectorySeparatorChar+nomeArquivo;

            string[] arquivos = Directory.GetFiles(diretorioPadrao);
            foreach (string stArq in arquivos)
            {
                if (stArq == arquivo)
                {
                    abreArquivo(stArq);
                    retorno = true;
                    break;
                }
            }
            return retorno;
        }

        // Mono does not hand a document to the desktop's default program, so Unix asks xdg-open.
        private static void abreArquivo(string arquivo)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + arquivo + "\"");
            else
                Process.Start(arquivo);
        }

        /// <summary>
        /// Encrypts the document's entire InnerXml with hashing on and writes it to config.aux. Any
        /// exception, from encryption or writing, is swallowed and reported as false.
        /// </summary>
        public static bool gravaArquivoConfiguracao(XmlDocument config)
        {
            bool retorno;

            try
            {
                string stCriptografado = Encrypt(config.InnerXml, true);
                File.WriteAllText(pastaPrograma() + "\\config.aux", stCriptografado);
                retorno = true;
            }
            catch
            {
                retorno = false;
            }

            return retorno;
        }

        // The folder of lanroRen.exe, where config.xml ships and config.aux is kept.
        public static string pastaPrograma()
        {
            return Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        }

        /// <summary>
        /// Inverse of gravaArquivoConfiguracao. Any failure, such as a missing file, bad Base64,
        /// wrong padding or invalid XML, gives null instead of an exception.
        /// </summary>
        public static XmlDocument retornoArquivoConfiguracao()
        {

            var endr = pastaPrograma() + "\\config.aux";

            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            try
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(endr);
                var textoResult = sr.ReadToEnd();
                sr.Dispose();

                string XMLDecrypted = Decrypt(textoResult, true);
                doc.LoadXml(XMLDecrypted);
            }
            catch (Exception)
            {
                doc = null;
            }

            return doc;
        }

        /// <summary>
        /// With hashing, MD5 of the key text gives 16 bytes, which TripleDES takes as a two-key
        /// key. Without hashing, the UTF-8 bytes are used as they are, so setting Key throws unless
        /// they are a valid TripleDES length of 16 or 24 bytes.
        /// </summary>
        public static string Encrypt(string toEncrypt, bool useHashing)
        {
            byte[] keyArray;
            byte[] toEncryptArray = System.Text.UTF8Encoding.UTF8.GetBytes(toEncrypt);

            string key = "CONFIG_ENCRYPTION_KEY_PLACEHOLDER";

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.UTF8Encoding.UTF8.GetBytes(key));

                hashmd5.Clear();
            }
            else
                keyArray = System.Text.UTF8Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

            tdes.Key = keyArray;
            // ECB with PKCS7 encrypts each 8-byte block on its own and pads to a multiple of 8.
            // For example, 20 bytes of XML become 24 bytes of ciphertext and then 32 Base64
            // characters.
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateEncryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);


            tdes.Clear();

            // Base64 turns the ciphertext into text that File.WriteAllText can store.
            return Convert.ToBase64String(resultArray, 0, resultArray.Length);
        }

        /// <summary>
        /// Needs the same useHashing value that Encrypt used; otherwise the key differs, and
        /// TransformFinalBlock usually throws CryptographicException on the padding.
        /// </summary>
        public static string Decrypt(string cipherString, bool useHashing)
        {
            byte[] keyArray;
            byte[] toDecryptArray = Convert.FromBase64String(cipherString);

            string key = "CONFIG_ENCRYPTION_KEY_PLACEHOLDER";

            if (useHashing)
            {
                MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
                keyArray = hashmd5.ComputeHash(System.Text.UTF8Encoding.UTF8.GetBytes(key));

                hashmd5.Clear();
            }
            else
                keyArray = System.Text.UTF8Encoding.UTF8.GetBytes(key);

            TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();

            tdes.Key = keyArray;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            ICryptoTransform cTransform = tdes.CreateDecryptor();
            byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);

            tdes.Clear();
            return System.Text.UTF8Encoding.UTF8.GetString(resultArray);
           
        }

        /// <summary>
        /// Compiles a new proxy for the AssinaturaDigital service at endereco on every call, then
        /// fetches document codigoArquivo. That code must parse as Int32, or Convert throws before
        /// any file is created.
        /// </summary>
        public static void buscaArquivo(string diretorio, string codigoArquivo, string nomeArquivo, string endereco)
        {
            byte[] objeto;

            WebServiceAccessor ws = new WebServiceAccessor(endereco+"/integratools/AssinaturaDigital.asmx?wsdl");
            object proxy = ws.CreateInstance("AssinaturaDigital");
            byte[] buffer = (byte[])ws.Invoke(proxy, "buscaDocumentoCompressed",Convert.ToInt32(codigoArquivo), 1);

            // A payload that is not zlib-compressed is written unchanged.
            try
            {
                objeto = Auxiliar.descomprimeArquivo(buffer);
            }
            catch
            {
                objeto = buffer;
            }

            FileStream outFile;

            // CreateNew throws IOException when the file already exists, so an existing download
            // is never overwritten.
            outFile = new FileStream(diretorio + "\\" + nomeArquivo, FileMode.CreateNew, System.IO.FileAccess.ReadWrite);

            BinaryWriter binWriter = new BinaryWriter(outFile);

            binWriter.Write(objeto);
            binWriter.Flush();
            binWriter.Close();
            outFile.Close();

            // Runs only after the writer and stream are closed, so the opened program sees the
            // complete content.
            abreArquivo(diretorio + Path.DirectorySeparatorChar + nomeArquivo);
            
        }

        /// <summary>
        /// Returns an empty string on success, and also when no destination folder is configured;
        /// otherwise returns the message of the first exception, which stops extraction partway
        /// through.
        /// </summary>
        public static string descompactarArquivo(string fileName)
        {
            string retorno = string.Empty;
            try
            {
                string diretorioDestino = string.Empty;

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                                                
                if (retornoArquivoConfiguracao() != null)
                {
                    doc = retornoArquivoConfiguracao();
                }
                else
                {
                    doc.Load(pastaPrograma() + "\\config.xml");
                }
                
                XmlNode confRestauracao = doc.SelectSingleNode("/Config/Restauracao");

                diretorioDestino = confRestauracao.Attributes["Diretorio"].InnerText;

                // An empty Diretorio attribute skips extraction without an error, and the caller
                // still gets an empty string.
                if (!String.IsNullOrEmpty(diretorioDestino))
                {                    
                    using (ZipFile fileZip = ZipFile.Read(fileName))
                    {
                        int cont = 0;
                        string caminhoBase = string.Empty;

                        // Loops over a copied list so entries can be renamed below without walking
                        // the ZipFile's own collection.
                        foreach (ZipEntry en in new System.Collections.Generic.List<ZipEntry>(fileZip))
                        {
                            // Only the first entry (cont == 0) can act as the path file, and only
                            // if "ptxt" occurs after the start of its name. It is extracted first,
                            // and its first line becomes caminhoBase for every later entry.
                            if (en.FileName.IndexOf("ptxt") > 0 && cont == 0)
                            {
                                validaDestinoEntrada(diretorioDestino, en.FileName);
                                en.Extract(diretorioDestino, ExtractExistingFileAction.OverwriteSilently);
                                StreamReader objReader = new StreamReader(diretorioDestino + "\\" + en.FileName);
                                caminhoBase = objReader.ReadLine();
                                objReader.Close();
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(caminhoBase))
                                {
                                    // Replaces the first caminhoBase.Length characters with
                                    // caminhoBase. For example, base "dados/" and entry
                                    // "DADOS/a.txt" give "dados/a.txt". A name shorter than the
                                    // base throws ArgumentOutOfRangeException, which becomes the
                                    // return value.
                                    en.FileName = caminhoBase + en.FileName.Substring(caminhoBase.Length);
                                }
                                // Runs after the rename, so the rewritten name is the one that
                                // must resolve inside the destination.
                                validaDestinoEntrada(diretorioDestino, en.FileName);
                                en.Extract(diretorioDestino, ExtractExistingFileAction.OverwriteSilently);
                            }
                            cont++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                retorno = ex.Message;
            }

            return retorno;
        }

        /// <summary>
        /// Resolves the entry against the destination, which gets a trailing separator so a sibling
        /// such as "C:\out2" does not count as inside "C:\out". Leading slashes are stripped so a
        /// rooted name is combined rather than replacing the base. For example, "../x" under
        /// "C:\out\" resolves to "C:\x" and throws IOException.
        /// </summary>
        private static void validaDestinoEntrada(string diretorio, string nomeEntrada)
        {
            string baseCompleta = Path.GetFullPath(diretorio);
            if (!baseCompleta.EndsWith(Path.DirectorySeparatorChar.ToString()))
                baseCompleta += Path.DirectorySeparatorChar;
            string destino = Path.GetFullPath(Path.Combine(baseCompleta, nomeEntrada.TrimStart('/', '\\')));
            if (!destino.StartsWith(baseCompleta, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Entrada fora do diretório de destino: " + nomeEntrada);
        }

    }
}
