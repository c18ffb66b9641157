using System;
using System.Collections.Generic;
using System.IO;
using WikiHelpBuilder;

namespace Export
{
    /// <summary>
    /// Loads a document saved by Document.SaveXML, exports its pages to a folder of HTML files
    /// and, given a CHM file and a compiler, compiles them into a help file.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: Export.exe DOCUMENT.xml FOLDER [CHMFILE HHC]");
                return 2;
            }

            var converter = new WikiConverterManager().WikiConverters["デフォルト"];
            var document = new Document("utf-8");
            try
            {
                document.LoadXML(args[0]);
                Directory.CreateDirectory(args[1]);
                document.ExportHTML(args[1], converter);
                if (args.Length == 4)
                {
                    // The compiler runs in a temp folder, so both paths are made full first.
                    document.ExportCHM(Path.GetFullPath(args[2]), converter, Path.GetFullPath(args[3]),
                        new Dictionary<string, string>(),
                        (sender, e) => { if (e.Data != null) Console.WriteLine(e.Data); });
                }
            }
            catch (WikiConverterException e)
            {
                Console.Error.WriteLine("line {0}: {1}", e.LineCount, e.Message);
                for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
                {
                    Console.Error.WriteLine(inner.Message);
                }
                return 1;
            }
            return 0;
        }
    }
}
