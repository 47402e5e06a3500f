/*
 * Reads table definitions from an archive in a folder: it extracts the last *.arh file found,
 * loads the .ldm XML inside, builds a DbTable from each table node, then deletes the extracted
 * folder.
 */
namespace DatabaseWorker
{
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Xml;

    public static class DbTableWorker
    {
        public static List<DbTable> GetTablesFromDb(string path)
        {
            var tablesList = new List<DbTable>();
            // Throws InvalidOperationException when the folder has no .arh file.
            string arhiveFilePath = Directory.GetFiles(path, "*.arh").ToList().Last();
            var arhivePath = Path.GetFileNameWithoutExtension(arhiveFilePath);
            var extractedArhivePath = string.Format("{0}\\{1}", path, arhivePath);
            // Leftover extraction is removed first, since ExtractToDirectory fails when target
            // files already exist.
            if (Directory.Exists(extractedArhivePath))
            {
                Directory.Delete(extractedArhivePath, true);
            }

            ZipFile.ExtractToDirectory(arhiveFilePath, extractedArhivePath);
            var xmlFilePath = string.Format("{0}\\{1}.ldm", extractedArhivePath, arhivePath);

            XmlDocument document = new XmlDocument();
            // A null resolver stops the XML loader from fetching external resources referenced by
            // the document.
            document.XmlResolver = null;
            document.Load(xmlFilePath);
            foreach (XmlNode tableNode in
                    document.DocumentElement.SelectNodes("Структура_данных/Логическая_структура/Таблица"))
            {
                DbTable table = new DbTable(tableNode);
                tablesList.Add(table);
            }

            foreach (var directory in Directory.GetDirectories(path, arhivePath))
            {
                Directory.Delete(directory, true);
            }

            return tablesList;
        }
    }
}
