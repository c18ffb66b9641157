/*
 * Holds a help document: a tree of pages plus its HTML template, stylesheet, CHM language and
 * named binary attachments. LoadXML and SaveXML move the pages, template, stylesheet and
 * attachments to and from an XML file, recursing through nested pages. ExportHTML writes one HTML
 * file per page, named by ExportHtmlFileNameConverter, plus each attachment, and can also write
 * HTML Help project, contents and index files. ExportCHM runs that export into a fresh temporary
 * folder, feeds the project to the HTML Help compiler, and deletes the folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Diagnostics;

namespace WikiHelpBuilder
{
	public class Document : DocumentNode
    {
        /// <summary>
        /// Default page template. The constructor fills {0} with the charset, while the $(title)
        /// and $(body) markers stay in the template as literal text.
        /// </summary>
        public  const string DEFAULT_TEMPLATE_FORMAT = "<html>\n" +
                                                       "<head>\n" +
                                                       "<meta http-equiv=\"Content-Type\" content=\"text/html; charset={0}\" />\n" +
                                                       "<title>$(title)</title>\n" +
                                                       "</head>\n" +
                                                       "<body>\n" +
                                                       "<h1>$(title)</h1>\n" +
                                                       "$(body)\n" +
                                                       "</body>\n" +
                                                       "</html>";

        /// <summary>
        /// Replaced by LoadXML and written out by SaveXML.
        /// </summary>
        private string                 m_template;
        private string                 m_styleSheet       = "";
        /// <summary>
        /// Read only when the HHP project file is written; a null or empty value leaves out the
        /// Language line.
        /// </summary>
        private string                 m_chmLanguage;
        private AttachedDataCollection m_attachedDataCollection = new AttachedDataCollection();
        
        public string Template
        {
            get { return m_template; }
            set { m_template = value; }
        }

        public string StyleSheet
        {
            get { return m_styleSheet; }
            set { m_styleSheet = value; }
        }

        public string CHMLanguage
        {
            get { return m_chmLanguage; }
            set { m_chmLanguage = value; }
        }

        public  AttachedDataCollection AttachedDataCollection
        {
            get { return m_attachedDataCollection; }
        }
        
        /// <summary>
        /// The charset goes into the meta tag of the default template; callers can replace the
        /// whole template later through Template.
        /// </summary>
        public Document(string charset)
        {
            m_template = string.Format(DEFAULT_TEMPLATE_FORMAT, charset);
        }

        public  void    LoadXML(string path)
        {
            // Pages and attachments are cleared first, so the file's content replaces the current
            // content rather than being merged into it.
            Clear();
                  
            XmlDocument xmlDocument = new XmlDocument();
            // With no resolver set, external DTDs and entities referenced by the file are not
            // fetched.
            xmlDocument.XmlResolver = null;
            xmlDocument.Load(path);

            XmlElement documentNode = xmlDocument.DocumentElement;
            // The template and stylesheet elements must exist under the root element.
            // SelectSingleNode returns null for a missing one, and reading InnerText would then
            // throw.
            Template   = documentNode.SelectSingleNode("template").InnerText;
            StyleSheet = documentNode.SelectSingleNode("stylesheet").InnerText;

            foreach (XmlNode pageNode in documentNode.SelectNodes("page"))
            {
                Add(LoadXMLSub(pageNode));
            }

            // Contents are stored as Base64 text. A repeated attachment name makes the
            // collection's Add throw partway through loading.
            foreach (XmlNode attachedDataNode in documentNode.SelectNodes("attachedData"))
            {
                AttachedData attachedData      = new AttachedData(attachedDataNode.SelectSingleNode("name").InnerText);
                             attachedData.Content = Convert.FromBase64String(attachedDataNode.SelectSingleNode("content").InnerText);
                AttachedDataCollection.Add(attachedData);
            }
        }

        /// <summary>
        /// Builds one page from its title and text elements and recurses into nested page elements,
        /// so the saved nesting comes back as the page tree.
        /// </summary>
        private static DocumentPage LoadXMLSub(XmlNode pageNode)
        {
            DocumentPage page = new DocumentPage();
            
            page.Text  = pageNode.SelectSingleNode("text").InnerText;
            page.Title = pageNode.SelectSingleNode("title").InnerText;

            foreach (XmlNode childNode in pageNode.SelectNodes("page"))
            {
                page.Add(LoadXMLSub(childNode));
            }

            return page;
        }

        /// <summary>
        /// Writes the element layout that LoadXML reads: template, stylesheet, top-level pages with
        /// their nested pages, then each attachment as a name plus Base64 content.
        /// </summary>
        public  void    SaveXML(string path)
        {
            XmlDocument xmlDocument = new XmlDocument();
            XmlNode     documentNode = xmlDocument.AppendChild(xmlDocument.CreateElement("document"));
                        documentNode.AppendChild(xmlDocument.CreateElement("template"))  .AppendChild(xmlDocument.CreateTextNode(Template));
                        documentNode.AppendChild(xmlDocument.CreateElement("stylesheet")).AppendChild(xmlDocument.CreateTextNode(StyleSheet));
            
            foreach (DocumentPage page in this)
            {
                documentNode.AppendChild(SaveXMLSub(page, xmlDocument));
            }

            foreach (AttachedData attachedData in AttachedDataCollection)
            {
                XmlNode attachedDataNode = documentNode.AppendChild(xmlDocument.CreateElement("attachedData"));
                        attachedDataNode.AppendChild(xmlDocument.CreateElement("name")).AppendChild(xmlDocument.CreateTextNode(attachedData.Name));
                        attachedDataNode.AppendChild(xmlDocument.CreateElement("content")).AppendChild(xmlDocument.CreateTextNode(System.Convert.ToBase64String(attachedData.Content)));
            }
            
            xmlDocument.Save(path);
        }

        private static XmlNode SaveXMLSub(DocumentPage page, XmlDocument xmlDocument)
        {
            XmlNode pageNode = xmlDocument.CreateElement("page");
                    pageNode.AppendChild(xmlDocument.CreateElement("title")).AppendChild(xmlDocument.CreateTextNode(page.Title));
                    pageNode.AppendChild(xmlDocument.CreateElement("text")) .AppendChild(xmlDocument.CreateTextNode(page.Text));

            foreach (DocumentPage child in page)
            {
                pageNode.AppendChild(SaveXMLSub(child, xmlDocument));
            }

            return pageNode;
        }

        /// <summary>
        /// Plain HTML export, with no HTML Help project files.
        /// </summary>
        public  void    ExportHTML(string folderPath, IWikiConverter converter)
        {
            ExportHTML(folderPath, converter, false, null, null);
        }

        /// <summary>
        /// The one file name converter names each written file and is also passed into every page's
        /// conversion. Links built there, as LsFunction does, therefore use the same names as the
        /// files written here.
        /// </summary>
        public  void    ExportHTML(string folderPath, IWikiConverter converter, bool exportHHWFile, string chmPath, Dictionary<string, string> options)
        {
            IHtmlFileNameConverter htmlFileNameConverter = new ExportHtmlFileNameConverter();
                                   htmlFileNameConverter.Initialize(this);

            StreamWriter writerHHP = null;
            StreamWriter writerHHC = null;
            StreamWriter writerHHK = null;

            try
            {
                // When project files are requested, options must be non-null, because its keys are
                // written into the HHP options section.
                if (exportHHWFile)
                {
                    writerHHP = new StreamWriter(Path.Combine(folderPath, "tmp.hhp"), false, Encoding.Default);
                    writerHHC = new StreamWriter(Path.Combine(folderPath, "tmp.hhc"), false, Encoding.Default);
                    writerHHK = new StreamWriter(Path.Combine(folderPath, "tmp.hhk"), false, Encoding.Default);

                    writerHHP.WriteLine("[OPTIONS]");
                    writerHHP.WriteLine("Compatibility=1.1 or later");
                    writerHHP.WriteLine("Compiled file=" + chmPath);
                    writerHHP.WriteLine("Contents file=tmp.hhc");
                    // The default topic relies on ExportHtmlFileNameConverter naming the first
                    // top-level page 1.html.
                    writerHHP.WriteLine("Default topic=1.html");
                    writerHHP.WriteLine("Display compile progress=No");
                    writerHHP.WriteLine("Full-text search=Yes");
                    writerHHP.WriteLine("Index file=tmp.hhk");
                    if (!string.IsNullOrEmpty(CHMLanguage))
                    {
                        writerHHP.WriteLine("Language=" + CHMLanguage);
                    }
                    foreach (string optionKey in options.Keys)
                    {
                        writerHHP.WriteLine(string.Format("{0}={1}", optionKey, options[optionKey]));
                    }
                    writerHHP.WriteLine("[FILES]");

                    writerHHC.WriteLine("<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\">");
                    writerHHC.WriteLine("<HTML>");
                    writerHHC.WriteLine("<HEAD>");
                    writerHHC.WriteLine("<meta name=\"GENERATOR\" content=\"Microsoft&reg; HTML Help Workshop 4.1\">");
                    writerHHC.WriteLine("<!-- Sitemap 1.0 -->");
                    writerHHC.WriteLine("</HEAD><BODY>");
                    writerHHC.WriteLine("<OBJECT type=\"text/site properties\">");
                    writerHHC.WriteLine("\t<param name=\"ImageType\" value=\"Folder\">");
                    writerHHC.WriteLine("</OBJECT>");

                    writerHHK.WriteLine("<!DOCTYPE HTML PUBLIC \"-//IETF//DTD HTML//EN\">");
                    writerHHK.WriteLine("<HTML>");
                    writerHHK.WriteLine("<HEAD>");
                    writerHHK.WriteLine("<meta name=\"GENERATOR\" content=\"Microsoft&reg; HTML Help Workshop 4.1\">");
                    writerHHK.WriteLine("<!-- Sitemap 1.0 -->");
                    writerHHK.WriteLine("</HEAD><BODY>");
                    // The index file is written complete here with an empty list; only the
                    // contents file and the HHP file list grow as pages are exported.
                    writerHHK.WriteLine("<UL>");
                    writerHHK.WriteLine("</UL>");
                    writerHHK.WriteLine("</BODY></HTML>");

                    // Opens the outer contents list. ExportHTMLSub fills it with one LI per page,
                    // and it is closed after the page loop.
                    writerHHC.WriteLine("<UL>");
                }

                foreach (DocumentPage page in this)
                {
                    ExportHTMLSub(folderPath, page, converter, htmlFileNameConverter, writerHHP, writerHHC);
                }

                if (exportHHWFile)
                {
                    writerHHP.WriteLine("[INFOTYPES]");

                    writerHHC.WriteLine("</UL>");
                    writerHHC.WriteLine("</BODY></HTML>");

                    // The writers are closed here on success; the finally block disposes them when
                    // an exception cuts the export short.
                    writerHHP.Close();
                    writerHHC.Close();
                    writerHHK.Close();
                }
                
                // Attachments are written beside the HTML files, each at a path first checked by
                // GetAttachedDataPath.
                foreach (AttachedData attachedData in AttachedDataCollection)
                {
                    using (FileStream fileStream = new FileStream(GetAttachedDataPath(folderPath, attachedData.Name), FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(attachedData.Content, 0, attachedData.Content.Length);
                        fileStream.Close();
                    }
                }
            }
            finally
            {
                if (writerHHP != null) { writerHHP.Dispose(); }
                if (writerHHC != null) { writerHHC.Dispose(); }
                if (writerHHK != null) { writerHHK.Dispose(); }
            }
        }

        /// <summary>
        /// Resolves name against the export folder, or the current directory when folderPath is
        /// empty, and throws unless the result lies inside that folder. For example, with folder
        /// C:\out, 'img\a.png' gives C:\out\img\a.png, while '..\a.png' resolves to C:\a.png and is
        /// refused.
        /// </summary>
        private static string GetAttachedDataPath(string folderPath, string name)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folderPath) ? "." : folderPath);
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            // The trailing separator keeps a sibling such as C:\out2 from passing the prefix test
            // for C:\out. The comparison ignores case.
            string prefix   = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;

            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception(string.Format("添付データの名前が不正です: {0}", name));
            }

            return fullPath;
        }

        /// <summary>
        /// Writes one page's HTML file. When the writers are given, it also lists the file in the
        /// HHP and adds an LI to the contents. Children recurse inside a nested UL placed before
        /// this page's closing &lt;/LI&gt;, so the contents tree mirrors the page tree.
        /// </summary>
        private void    ExportHTMLSub(string path, DocumentPage page, IWikiConverter converter, IHtmlFileNameConverter htmlFileNameConverter, StreamWriter hhpWriter, StreamWriter hhcWriter)
        {
            // The page text goes through page.Convert with this document and the converter, and
            // the result is written in the system default encoding.
            using (StreamWriter writer = new StreamWriter(Path.Combine(path, htmlFileNameConverter.GetFileName(page)), false, Encoding.Default))
            {
                writer.Write(page.Convert(this, converter, htmlFileNameConverter));
            }

            if (hhpWriter != null)
            {
                hhpWriter.WriteLine(htmlFileNameConverter.GetFileName(page));
            }
            if (hhcWriter != null)
            {
                hhcWriter.WriteLine("<LI> <OBJECT type=\"text/sitemap\">");
                // The title is HTML-encoded, so quotes and '&' in it keep the attribute whole.
                hhcWriter.WriteLine("<param name=\"Name\" value=\"" + System.Web.HttpUtility.HtmlEncode(page.Title) + "\">");
                hhcWriter.WriteLine("<param name=\"Local\" value=\"" + htmlFileNameConverter.GetFileName(page) + "\">");
                hhcWriter.WriteLine("</OBJECT>");
            }

            if (page.Count > 0)
            {
                if (hhcWriter != null)
                {
                    hhcWriter.WriteLine("<UL>");
                }

                foreach (DocumentPage child in page)
                {
                    ExportHTMLSub(path, child, converter, htmlFileNameConverter, hhpWriter, hhcWriter);
                }

                if (hhcWriter != null)
                {
                    hhcWriter.WriteLine("</UL>");
                }
            }

            if (hhcWriter != null)
            {
                hhcWriter.WriteLine("</LI>");
            }
        }
                
        /// <summary>
        /// Exports the HTML and project files into a new temporary folder and runs the compiler at
        /// hhcPath there with tmp.hhp. Its standard output lines are forwarded to the handler. The
        /// folder is deleted in the finally block whether or not compilation succeeded.
        /// </summary>
        public  void    ExportCHM(string chmPath, IWikiConverter converter, string hhcPath, Dictionary<string, string> options, DataReceivedEventHandler outputDataReceivedEventHandler)
        {
            IHtmlFileNameConverter htmlFileNameConverter = new ExportHtmlFileNameConverter();
            htmlFileNameConverter.Initialize(this);

            string tempDirectory = CreateTempDirectory();

            try
            {
                ExportHTML(tempDirectory, converter, true, chmPath, options);

                using (Process process = new Process())
                {
                    process.StartInfo.FileName               = hhcPath;
                    process.StartInfo.WorkingDirectory       = tempDirectory;
                    process.StartInfo.Arguments              = "tmp.hhp"; 
                    process.StartInfo.CreateNoWindow         = true;
                    process.StartInfo.UseShellExecute        = false;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.OutputDataReceived              += outputDataReceivedEventHandler;

                    process.Start();
                    // Output is read asynchronously, so the handler receives lines while the
                    // compiler runs; WaitForExit blocks until the compiler ends.
                    process.BeginOutputReadLine();
                    process.WaitForExit();

                    // Only exit code 1 counts as success; any other value, including 0, raises an
                    // exception.
                    if (process.ExitCode != 1)
                    {
                        throw new Exception(string.Format("hhcが異常終了しました。終了コード: {0}", process.ExitCode));
                    }
                }
            }
            finally
            {
                Directory.Delete(tempDirectory, true);
            }
        }

        /// <summary>
        /// Picks a random eight-hex-digit folder name under the system temp path, retries while
        /// that folder already exists, then creates it.
        /// </summary>
        private string CreateTempDirectory()
        {
            Random random = new Random();
            string directoryPath;

            while (true)
            {
                directoryPath = Path.Combine(Path.GetTempPath(), "WikiHelpDocument" + random.Next().ToString("X8"));
                if (Directory.Exists(directoryPath))
                {
                    continue;
                }

                break;
            }

            Directory.CreateDirectory(directoryPath);
            return directoryPath;
        }
        
        /// <summary>
        /// Attachments are cleared along with the page tree, so LoadXML starts from an empty
        /// document.
        /// </summary>
        public  override void   Clear()
        {
            base.Clear();
            AttachedDataCollection.Clear();
        }
    }
}
