/*
 * Reads and writes XML files in a given directory with XmlSerializer: queue.xml holds DUSSection
 * entries, products.xml holds DUSDownload entries and news.xml holds one DUSNews. Reads open the
 * file with sharing that lets others write or delete it, try up to eleven times, and fall back to
 * an empty result when the file is missing, locked or malformed. Writes delete and recreate the
 * file, trying up to 101 times. Section queries go through ReadDB, which drops deleted entries,
 * and then filter by QueueSectionStatus. File and serialization failures are logged through the
 * supplied Console object.
 */
namespace RENVITIX.Common.Utils
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    public class Database
    {
        /// <summary>
        /// Most methods call DebugWrite on this logger before touching a file, so a null utils
        /// makes them throw.
        /// </summary>
        private Console utils;

        public Database(Console utils)
        {
            this.utils = utils;
        }

        /// <summary>
        /// Legge il DB e restituisce le sezioni non eliminate
        /// </summary>
        /// <param name="directoryDUS"></param>
        /// <param name="fullNameQueue"></param>
        /// <returns></returns>
        private List<RENVITIX.Common.Model.DUSSection> ReadDB(string directoryDUS, string fullNameQueue)
        {
            utils.DebugWrite(string.Format("ReadDB directoryDUS: {0} - fullNameQueue: {1}", directoryDUS, fullNameQueue));

            List<RENVITIX.Common.Model.DUSSection> listQueueTemp = new List<RENVITIX.Common.Model.DUSSection>();
            string fullNameDB = null;
            // A null or empty fullNameQueue means the default queue.xml inside directoryDUS.
            // Otherwise that full path is used and directoryDUS is ignored.
            if (string.IsNullOrEmpty(fullNameQueue))
            {
                fullNameDB = Path.Combine(directoryDUS, "queue.xml");
            }
            else
            {
                fullNameDB = fullNameQueue;
            }
            utils.DebugWrite(string.Format("ReadDB fullNameDB: {0}", fullNameDB));

            if (File.Exists(fullNameDB))
            {
                Exception exThrow = null;

                // Eleven attempts, 0 through 10, with no pause between them. Only errors opening
                // the file reach the outer catch and cause another attempt, because
                // deserialization errors are caught inside.
                for (int tentative = 0; tentative <= 10; tentative++)
                {
                    try
                    {
                        // The serializer is built inside the try on every attempt, so an error
                        // constructing it also counts as a failed attempt and is retried.
                        XmlSerializer reader = new XmlSerializer(typeof(List<RENVITIX.Common.Model.DUSSection>));
                        using (FileStream reader1 = new FileStream(fullNameDB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            using (StreamReader reader2 = new StreamReader(reader1))
                            {
                                try
                                {
                                    // A malformed or empty file is logged and yields an empty
                                    // list. The loop still breaks as a success, so no retry
                                    // follows.
                                    listQueueTemp = (List<RENVITIX.Common.Model.DUSSection>)reader.Deserialize(reader2);
                                }
                                catch (Exception exDeserialize)
                                {
                                    utils.DebugWriteException(exDeserialize);
                                    listQueueTemp = new List<RENVITIX.Common.Model.DUSSection>();
                                }
                                //chiudo lo stream
                                reader2.Close();
                            }
                            //libero risorse
                        }
                        reader = null;
                        exThrow = null;
                        //bisogna uscire DAL FOR
                        break;
                    }
                    catch (Exception ex)
                    {
                        exThrow = ex;
                        continue;
                    }
                }

                // Only the last attempt's exception is logged, and the method continues with the
                // empty list, so a locked file reads the same as a missing one.
                if (exThrow != null)
                {
                    utils.DebugWriteException(exThrow);
                }
            }

            List<RENVITIX.Common.Model.DUSSection> listQueue = new List<RENVITIX.Common.Model.DUSSection>();

            // con PackageDir = "---DELETED---" la sezione è esclusa
            foreach (RENVITIX.Common.Model.DUSSection s in listQueueTemp)
            {
                if (s.SectionUpdateInfo != null)
                {
                    if (s.SectionUpdateInfo.PackageDir != "---DELETED---")
                    {
                        listQueue.Add(s);
                    }
                }
            }

            return listQueue;
        }

        public List<RENVITIX.Common.Model.DUSDownload> ReadDBDwn(string directoryDUS)
        {
            utils.DebugWrite(string.Format("ReadDBDwn directoryDUS: {0}", directoryDUS));

            List<RENVITIX.Common.Model.DUSDownload> listDownload = new List<RENVITIX.Common.Model.DUSDownload>();
            // Unlike ReadDB, the path is always products.xml in directoryDUS. The open, retry and
            // fallback rules are the same, and the list is returned unfiltered.
            string fullNameDB = Path.Combine(directoryDUS, "products.xml");
            utils.DebugWrite(string.Format("ReadDBDwn fullNameDB: {0}", fullNameDB));

            if (File.Exists(fullNameDB))
            {
                Exception exThrow = null;

                for (int tentative = 0; tentative <= 10; tentative++)
                {
                    try
                    {
                        XmlSerializer reader = new XmlSerializer(typeof(List<RENVITIX.Common.Model.DUSDownload>));
                        using (FileStream reader1 = new FileStream(fullNameDB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            using (StreamReader reader2 = new StreamReader(reader1))
                            {
                                try
                                {
                                    listDownload = (List<RENVITIX.Common.Model.DUSDownload>)reader.Deserialize(reader2);
                                }
                                catch (Exception exDeserialize)
                                {
                                    utils.DebugWriteException(exDeserialize);
                                    listDownload = new List<RENVITIX.Common.Model.DUSDownload>();
                                }
                                reader2.Close();
                            }
                        }
                        reader = null;
                        exThrow = null;
                        //bisogna uscire DAL FOR
                        break;
                    }
                    catch (Exception ex)
                    {
                        exThrow = ex;
                        continue;
                    }
                }

                if (exThrow != null)
                {
                    utils.DebugWriteException(exThrow);
                }
            }
            return listDownload;
        }

        public RENVITIX.Common.Model.DUSNews ReadDBNews(string directoryDUS)
        {
            utils.DebugWrite(string.Format("ReadDBNews directoryDUS: {0}", directoryDUS));

            // This default is returned when news.xml is absent or cannot be opened, so the caller
            // then gets a freshly constructed DUSNews.
            RENVITIX.Common.Model.DUSNews dusNews = new RENVITIX.Common.Model.DUSNews();

            string fullNameDB = Path.Combine(directoryDUS, "news.xml");
            utils.DebugWrite(string.Format("ReadDBNews fullNameDB: {0}", fullNameDB));

            if (File.Exists(fullNameDB))
            {
                Exception exThrow = null;

                for (int tentative = 0; tentative <= 10; tentative++)
                {
                    try
                    {
                        XmlSerializer reader = new XmlSerializer(typeof(RENVITIX.Common.Model.DUSNews));
                        using (FileStream reader1 = new FileStream(fullNameDB, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                            using (StreamReader reader2 = new StreamReader(reader1))
                            {
                                try
                                {
                                    dusNews = (RENVITIX.Common.Model.DUSNews)reader.Deserialize(reader2);
                                }
                                catch (Exception exDeserialize)
                                {
                                    utils.DebugWriteException(exDeserialize);
                                    dusNews = new RENVITIX.Common.Model.DUSNews();
                                }
                                reader2.Close();
                            }
                        }
                        reader = null;
                        exThrow = null;
                        //bisogna uscire DAL FOR
                        break;
                    }
                    catch (Exception ex)
                    {
                        exThrow = ex;
                        continue;
                    }
                }

                if (exThrow != null)
                {
                    utils.DebugWriteException(exThrow);
                }
            }

            return dusNews;
        }

        /// <summary>
        /// Writes dusNews to news.xml in directoryDUS, the same file ReadDBNews reads, replacing
        /// any previous content.
        /// </summary>
        public void WriteDBNews(string directoryDUS, RENVITIX.Common.Model.DUSNews dusNews)
        {
            utils.DebugWrite(string.Format("WriteDBNews directoryDUS: {0} - dusNews", directoryDUS));

            string fullNameDB = Path.Combine(directoryDUS, "news.xml");
            utils.DebugWrite(string.Format("WriteDBNews fullNameDB: {0}", fullNameDB));

            Exception exThrow = null;

            // Up to 101 attempts, 0 through 100, with no pause between them. Each attempt deletes
            // any existing news.xml and recreates it, so a failure after the delete leaves no file
            // until a later attempt succeeds.
            for (int tentative = 0; tentative <= 100; tentative++)
            {
                try
                {
                    if (File.Exists(fullNameDB))
                    {
                        File.Delete(fullNameDB);
                    }

                    // The share flags let readers such as ReadDBNews, which open with read access
                    // and ReadWrite and Delete sharing, open the file while it is being written.
                    using (FileStream writer1 = new FileStream(fullNameDB, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        using (StreamWriter writer2 = new StreamWriter(writer1))
                        {
                            XmlSerializer writer = new XmlSerializer(typeof(RENVITIX.Common.Model.DUSNews));
                            writer.Serialize(writer2, dusNews);
                            writer2.Flush();
                            writer2.Close();
                        }
                    }
                    exThrow = null;
                    break;
                }
                catch (Exception ex)
                {
                    exThrow = ex;
                    continue;
                }
            }

            // A failure after all attempts is only logged; the caller gets no signal that the file
            // was not written.
            if (exThrow != null)
            {
                utils.DebugWriteException(exThrow);
            }

        }

        public string WriteDBNewsTemp(RENVITIX.Common.Model.DUSNews dusNews)
        {
            // The name in the user temp folder is always the same, so each call replaces the
            // news.xml left by the previous one.
            string fullNameDB = Path.Combine(Path.GetTempPath(), "news.xml");
            utils.DebugWrite(string.Format("WriteDBNewsTemp fullNameDB: {0}", fullNameDB));

            Exception exThrow = null;

            for (int tentative = 0; tentative <= 100; tentative++)
            {
                try
                {
                    if (File.Exists(fullNameDB))
                    {
                        File.Delete(fullNameDB);
                    }

                    using (FileStream writer1 = new FileStream(fullNameDB, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        using (StreamWriter writer2 = new StreamWriter(writer1))
                        {
                            XmlSerializer writer = new XmlSerializer(typeof(RENVITIX.Common.Model.DUSNews));
                            writer.Serialize(writer2, dusNews);
                            writer2.Flush();
                            writer2.Close();
                        }
                    }
                    exThrow = null;
                    break;
                }
                catch (Exception ex)
                {
                    exThrow = ex;
                    continue;
                }
            }

            if (exThrow != null)
            {
                utils.DebugWriteException(exThrow);
            }

            // The path is returned even when every attempt failed, so the file it names may be
            // missing or hold older content.
            return fullNameDB;

        }

        /// <summary>
        /// Lista delle sezioni in effettivo update ( Working )
        /// </summary>
        /// <returns>List di DUSSection, null se non ce ne sono</returns>
        public List<RENVITIX.Common.Model.DUSSection> GetWorkingSection(string directoryDUS)
        {
            List<RENVITIX.Common.Model.DUSSection> listQueue = ReadQueueGuid(RENVITIX.Common.Model.QueueSectionStatus.Working, directoryDUS);
            // An empty result becomes null here, so callers must check for null rather than for
            // Count == 0. Both GetAllSection overloads do the same.
            if (listQueue.Count > 0)
            {
                return listQueue;
            }

            return null;
        }

        public List<RENVITIX.Common.Model.DUSSection> GetAllSection(string directoryDUS)
        {
            // QueueSectionStatus.None acts as a wildcard in ReadQueueGuid, so this returns every
            // non-deleted section whatever its status.
            List<RENVITIX.Common.Model.DUSSection> listQueue = ReadQueueGuid(RENVITIX.Common.Model.QueueSectionStatus.None,directoryDUS);
            if (listQueue.Count > 0)
            {
                return listQueue;
            }

            return null;
        }

        public List<RENVITIX.Common.Model.DUSSection> GetAllSection(string directoryDUS, string fullNameQueueTemp)
        {
            // Reads from the QueueTemp subfolder. With a null or empty fullNameQueueTemp, ReadDB
            // falls back to queue.xml inside QueueTemp; otherwise it reads the given file.
            directoryDUS = Path.Combine(directoryDUS,"QueueTemp");
            List<RENVITIX.Common.Model.DUSSection> listQueue = ReadDB(directoryDUS,fullNameQueueTemp);
            if (listQueue.Count > 0)
            {
                return listQueue;
            }

            return null;

        }

        /// <summary>
        /// Lettura della coda per GUID
        /// </summary>
        /// <param name="status">Stato della sezione in coda</param>
        /// <returns>List di DUSSection</returns>
        private List<RENVITIX.Common.Model.DUSSection> ReadQueueGuid(RENVITIX.Common.Model.QueueSectionStatus status, string directoryDUS)
        {
            // Passing null as the queue path makes ReadDB use queue.xml directly in directoryDUS,
            // not in the QueueTemp folder.
            List<RENVITIX.Common.Model.DUSSection> listQueueTemp = ReadDB(directoryDUS, null);
            List<RENVITIX.Common.Model.DUSSection> listQueue = new List<RENVITIX.Common.Model.DUSSection>();

            foreach (RENVITIX.Common.Model.DUSSection section in listQueueTemp)
            {
                // A section is kept when its Status equals the requested one, and every section is
                // kept when None is requested. For example, Working keeps only the Working
                // sections.
                if (section.Status == status || status == Model.QueueSectionStatus.None)
                {
                    listQueue.Add(section);
                }
            }

            return listQueue;
        }

        public string[] GetNotificationProgress(string directoryDUS)
        {
            // The default is three null entries, returned when notification.txt.tmp is missing or
            // cannot be read. A readable file instead gives one entry per line, however many lines
            // it has.
            string[] progressiveNotifications = new string[3];
            string fullNameProgressiveNotifications = Path.Combine(directoryDUS, "notification.txt.tmp");
            if (File.Exists(fullNameProgressiveNotifications))
            {
                try
                {
                    if(File.Exists(fullNameProgressiveNotifications))
                    {
                        progressiveNotifications = File.ReadAllLines(fullNameProgressiveNotifications);
                    }
                }
                catch (Exception ex)
                {
                    // Any read error, for example the file being deleted or locked between the
                    // existence check and the read, resets the result to the three-null default.
                    progressiveNotifications = new string[3];
                }
            }

            return progressiveNotifications;
        }
    }
}
