/*
 * Keeps the service's state in XML files under DirectoryDUS: the download queue of sections, the
 * per-product download records and the news entries for feeds, pills and custom feeds. It also
 * cleans the cache and downloaded files. Reads go through the Database helper created by the Utils
 * setter, and writes go through the private Write<T>, which retries. Most updates reload the whole
 * file, change the list in memory and write all of it back while holding one static lock. That
 * lock is re-entrant on the same thread, so the public methods call each other freely while
 * already holding it. Sections enter the queue through ToSection and are later matched by a key
 * built from SectionGuid, PackageDir and the first GuidJob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using DUS.Core.ProxyWS.Models;
using RENVITIX.Common.Model;

namespace DUService.Database
{
    /// <summary>
    /// <c>Manager</c> is the share database of the service: queue.xml, products.xml, news.xml,
    /// QueueTemp, Cache and the product folders in <c>DirectoryDUS</c>. It reads through
    /// RENVITIX.Common.Utils.Database and writes the same XmlSerializer formats, because the console
    /// reads these files directly. The timer thread and the TCP thread call it at the same time, so
    /// every read and every read-modify-write runs under one lock.
    /// </summary>
    public class Manager
    {
        /// <summary>
        /// Static, so every Manager instance shares it and instances serialize against each other,
        /// not only calls on one object. Each read-modify-write holds it across both the read and
        /// the write, so one thread's update cannot be overwritten by another's stale list.
        /// </summary>
        private static readonly object dbLock = new object();

        /// <summary>
        /// Used for debug logging; it stays null until Utils is set.
        /// </summary>
        private RENVITIX.Common.Utils.Console utils;
        /// <summary>
        /// Reader for queue.xml, products.xml and news.xml, built from the console passed to Utils;
        /// Utils must therefore be set before any other method is called.
        /// </summary>
        private RENVITIX.Common.Utils.Database database;

        /// <summary>
        /// &lt;DAShare&gt;\DUS: queue.xml, products.xml, news.xml, Cache, QueueTemp and the product folders.
        /// </summary>
        public string DirectoryDUS { get; set; }

        /// <summary>
        /// &lt;DAShare&gt;\DFS as the clients see it: the feed, pill and custom-feed paths returned to them.
        /// </summary>
        public string DirectoryDFS { get; set; }

        /// <summary>
        /// The same folder as a local path: where the service writes the feeds, pills and custom feeds.
        /// </summary>
        public string DirectoryDFSinternal { get; set; }

        /// <summary>
        /// Write-only: assigning it replaces both the logger and the reader helper together, so
        /// both always use the same console object.
        /// </summary>
        public RENVITIX.Common.Utils.Console Utils
        {
            set
            {
                utils = value;
                database = new RENVITIX.Common.Utils.Database(value);
            }
        }

        #region Avvio

        /// <summary>
        /// Elimina queue.xml se non si legge come List&lt;DUSSection&gt; (formato di una versione precedente).
        /// </summary>
        public void DeleteIfOldVersion()
        {
            // Held so that no writer can recreate queue.xml between the test read and the delete.
            lock (dbLock)
            {
                string fullName = Path.Combine(DirectoryDUS, "queue.xml");
                if (!File.Exists(fullName))
                {
                    return;
                }
                try
                {
                    // Sharing read, write and delete keeps other processes from being blocked. The
                    // using block closes the stream before the catch runs, which lets File.Delete
                    // succeed on the same file.
                    using (FileStream reader = new FileStream(fullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // The result is discarded; only whether the XML has the List<DUSSection>
                        // shape matters.
                        new XmlSerializer(typeof(List<DUSSection>)).Deserialize(reader);
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // XmlSerializer reports a document of the wrong shape as
                    // InvalidOperationException. Other failures, such as I/O errors, are not
                    // caught here: they propagate and leave the file in place.
                    utils.DebugWrite("DeleteIfOldVersion: queue.xml eliminato: " + ex.Message);
                    File.Delete(fullName);
                }
            }
        }

        /// <summary>
        /// Toglie dalla coda le sezioni ancora in attesa (Queued) da prima del riavvio; le richieste
        /// automatiche le accodano di nuovo.
        /// </summary>
        public void DeleteQueued()
        {
            // queue.xml is rewritten only if at least one Queued section was actually removed.
            RemoveSections(QueueSectionStatus.Queued);
        }

        /// <summary>
        /// Toglie dalla coda le sezioni terminate con errore (download non completo).
        /// </summary>
        public void DeleteErrorNotComplete()
        {
            RemoveSections(QueueSectionStatus.Error);
        }

        /// <summary>
        /// Riporta LocalDirJob sotto DirectoryDUS se il percorso della share e' cambiato.
        /// </summary>
        public void ModifyDasharePath()
        {
            lock (dbLock)
            {
                // Every update of every section is reset, whatever its status. LocalDirJobCustom
                // is left alone, so updates with a custom download path keep using it.
                List<DUSSection> sections = ReadDBFull();
                bool changed = false;
                foreach (DUSSection section in sections)
                {
                    // Example: DirectoryDUS "X:\Share\DUS" and ProductCode "P1" give
                    // "X:\Share\DUS\P1"; an update still holding "Y:\Old\DUS\P1" is rewritten to
                    // it.
                    string dir = Path.Combine(DirectoryDUS, section.SectionUpdateInfo.ProductCode);
                    foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                    {
                        if (update.LocalDirJob != dir)
                        {
                            update.LocalDirJob = dir;
                            changed = true;
                        }
                    }
                }
                // Skips the write when every path already matches, so an unchanged share leaves
                // queue.xml untouched.
                if (changed)
                {
                    WriteDB(sections);
                }
            }
        }

        #endregion

        #region queue.xml

        /// <summary>
        /// Tutte le sezioni della coda; lista vuota se non ce ne sono.
        /// </summary>
        public List<DUSSection> ReadDBFull()
        {
            lock (dbLock)
            {
                // A null from the helper becomes an empty list, so callers can FindAll and Add
                // without null checks.
                return database.GetAllSection(DirectoryDUS) ?? new List<DUSSection>();
            }
        }

        /// <summary>
        /// Overwrites queue.xml with the whole list. Callers pass a list they read and changed
        /// under the same lock; otherwise a concurrent change would be lost.
        /// </summary>
        public void WriteDB(List<DUSSection> sections)
        {
            lock (dbLock)
            {
                Write(Path.Combine(DirectoryDUS, "queue.xml"), sections);
            }
        }

        /// <summary>
        /// Le sezioni Working, null se non ce ne sono.
        /// </summary>
        public List<DUSSection> GetWorkingSection()
        {
            lock (dbLock)
            {
                return database.GetWorkingSection(DirectoryDUS);
            }
        }

        /// <summary>
        /// La prima sezione Working, null se la coda non sta scaricando.
        /// </summary>
        public DUSSection GetWorkingQueueSection()
        {
            // Takes the lock only inside GetWorkingSection; the entry returned is the first
            // Working section in file order.
            List<DUSSection> sections = GetWorkingSection();
            return sections == null ? null : sections[0];
        }

        /// <summary>
        /// Returns a filtered copy in queue order. Changing its items saves nothing until they are
        /// passed to one of the write methods.
        /// </summary>
        public List<DUSSection> GetSectionByStatus(QueueSectionStatus status)
        {
            return ReadDBFull().FindAll(s => s.Status == status);
        }

        /// <summary>
        /// Le sezioni Queued nell'ordine della coda.
        /// </summary>
        public List<DUSSection> GetAllNextSection()
        {
            return GetSectionByStatus(QueueSectionStatus.Queued);
        }

        /// <summary>
        /// Only Queued sections count, so Working or Finished sections with the same SectionGuid
        /// are left out. After SetSameGUidToSameProduct this yields the group of sections that
        /// start together.
        /// </summary>
        public List<DUSSection> ReadSectionWithSameGuid(Guid sectionGuid)
        {
            return ReadDBFull().FindAll(s => s.Status == QueueSectionStatus.Queued && s.SectionGuid == sectionGuid);
        }

        /// <summary>
        /// Alle sezioni Queued con lo stesso PackageDir e la stessa sezione (anche se per altre
        /// destinazioni) da' la SectionGuid della prima, cosi' partono insieme.
        /// </summary>
        public void SetSameGUidToSameProduct()
        {
            lock (dbLock)
            {
                List<DUSSection> sections = ReadDBFull();
                Dictionary<string, Guid> guids = new Dictionary<string, Guid>();
                bool changed = false;
                // Walks Queued sections in queue order, so the first section seen for a key gives
                // its SectionGuid to all later ones. Sections in other statuses keep their own.
                foreach (DUSSection section in sections.FindAll(s => s.Status == QueueSectionStatus.Queued))
                {
                    // The key is case-sensitive and untrimmed, unlike Same. Example: queued A
                    // (PackageDir "D1", section "S", guid g1), B ("D2", "S", g2) and C ("D1", "S",
                    // g3). A and C share "D1|S", so C gets g1 while B keeps g2.
                    string key = section.SectionUpdateInfo.PackageDir + "|" + section.SectionUpdateInfo.SectionName;
                    if (!guids.ContainsKey(key))
                    {
                        guids[key] = section.SectionGuid;
                    }
                    else if (section.SectionGuid != guids[key])
                    {
                        section.SectionGuid = guids[key];
                        changed = true;
                    }
                }
                // Writes only if at least one guid was changed.
                if (changed)
                {
                    WriteDB(sections);
                }
            }
        }

        /// <summary>
        /// La cartella di destinazione e' occupata finche' contiene il dynet.ok di un aggiornamento
        /// precedente non ancora consumato dal prodotto.
        /// </summary>
        public bool IsShareDirIsBusy(DUSSection section)
        {
            // TargetDir is the folder of the first update: its custom download path when set,
            // otherwise DirectoryDUS\<ProductCode>.
            return File.Exists(Path.Combine(TargetDir(section), "dynet.ok"));
        }

        /// <summary>
        /// Sostituisce in coda le sezioni date (stessa SectionGuid, PackageDir e GuidJob del primo file).
        /// </summary>
        public void WriteSections(List<DUSSection> sections)
        {
            lock (dbLock)
            {
                List<DUSSection> queue = ReadDBFull();
                foreach (DUSSection section in sections)
                {
                    // Matches by Key rather than SectionGuid alone, because several sections may
                    // share a SectionGuid after SetSameGUidToSameProduct; the first GuidJob tells
                    // them apart. Sections not found in the queue are dropped, not added.
                    int i = queue.FindIndex(q => Key(q) == Key(section));
                    if (i >= 0)
                    {
                        queue[i] = section;
                    }
                }
                // Writes even when nothing matched.
                WriteDB(queue);
            }
        }

        /// <summary>
        /// Imposta lo stato e la fine delle sezioni, le salva e scrive notification.txt (stato, messaggio)
        /// e notification.txt.tmp (stato, messaggio, ora) in DirectoryDUS.
        /// </summary>
        public void ChangeStatus(List<DUSSection> sections, QueueSectionStatus status)
        {
            lock (dbLock)
            {
                // The caller's objects are changed in place, so after the call they also carry the
                // new status and end time.
                foreach (DUSSection section in sections)
                {
                    section.Status = status;
                    section.TimeEnd = DateTime.Now;
                }
                // Called while this method already holds the lock; because the lock is re-entrant,
                // the nested ReadDBFull and WriteDB do not block.
                WriteSections(sections);

                // Example: sections P1/Base and P2/Extra give "P1 Base; P2 Extra".
                string message = string.Join("; ", sections.ConvertAll(s => s.SectionUpdateInfo.ProductCode + " " + s.SectionUpdateInfo.SectionName).ToArray());
                // The .tmp file with the time is written before notification.txt. A failure here
                // is only logged: the queue has already been saved with the new status and is not
                // rolled back.
                try
                {
                    File.WriteAllLines(Path.Combine(DirectoryDUS, "notification.txt.tmp"), new string[] { status.ToString(), message, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
                    File.WriteAllLines(Path.Combine(DirectoryDUS, "notification.txt"), new string[] { status.ToString(), message });
                }
                catch (Exception ex)
                {
                    utils.DebugWriteException(ex);
                }
            }
        }

        /// <summary>
        /// Accoda le sezioni del backoffice, tranne le notifiche (---NOTIFICA---) e quelle gia' in
        /// coda o in download per la stessa destinazione.
        /// </summary>
        public void AddSectionToQueue(SectionUpdateInfo[] sectionUpdateInfos, string customerCode, string numProduct, string downloadPath)
        {
            lock (dbLock)
            {
                List<DUSSection> queue = ReadDBFull();
                foreach (SectionUpdateInfo u in sectionUpdateInfos)
                {
                    // The comparison ignores case; these entries never reach the queue.
                    if (string.Compare(u.PackageDir, "---NOTIFICA---", true) == 0)
                    {
                        continue;
                    }
                    // Built before the duplicate test because that test compares destination
                    // folders, which ToSection derives from DirectoryDUS or downloadPath.
                    DUSSection section = ToSection(u, customerCode, numProduct, downloadPath);
                    // A section counts as a duplicate when a Queued or Working one has the same
                    // PackageDir, ProductCode and first target folder, compared trimmed and
                    // case-insensitively. Finished or Error sections do not block it. Accepted
                    // sections go into queue at once, so a repeat within the same array is also
                    // skipped after its first occurrence.
                    if (!queue.Exists(q => (q.Status == QueueSectionStatus.Queued || q.Status == QueueSectionStatus.Working) &&
                        Same(q.SectionUpdateInfo.PackageDir, u.PackageDir) && Same(q.SectionUpdateInfo.ProductCode, u.ProductCode) && Same(TargetDir(q), TargetDir(section))))
                    {
                        queue.Add(section);
                    }
                }
                // Writes even if nothing was added.
                WriteDB(queue);
            }
        }

        /// <summary>
        /// Un nuovo file in DirectoryDUS\QueueTemp.
        /// </summary>
        public string GetFullnameQueueTemp()
        {
            string dir = Path.Combine(DirectoryDUS, "QueueTemp");
            // Creates QueueTemp if it is missing; a new Guid per call keeps separate temporary
            // queues from sharing a file name.
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString() + ".xml");
        }

        /// <summary>
        /// Scrive le sezioni del backoffice in una coda temporanea, nel formato di queue.xml.
        /// </summary>
        public void AddSectionToQueueTemp(SectionUpdateInfo[] sectionUpdateInfos, string customerCode, string numProduct, string downloadPath, string fullNameQueueTemp)
        {
            lock (dbLock)
            {
                // Every entry is converted, with no notification filter and no duplicate test, and
                // the file is overwritten rather than merged.
                Write(fullNameQueueTemp, new List<DUSSection>(Array.ConvertAll(sectionUpdateInfos, u => ToSection(u, customerCode, numProduct, downloadPath))));
            }
        }

        /// <summary>
        /// Svuota DirectoryDUS\Cache.
        /// </summary>
        public void CleanCacheAll()
        {
            lock (dbLock)
            {
                DirectoryInfo cache = new DirectoryInfo(Path.Combine(DirectoryDUS, "Cache"));
                if (cache.Exists)
                {
                    // Subfolders are deleted recursively, then the files; the Cache folder itself
                    // remains. A missing Cache folder is not an error.
                    foreach (DirectoryInfo dir in cache.GetDirectories())
                    {
                        dir.Delete(true);
                    }
                    foreach (FileInfo file in cache.GetFiles())
                    {
                        file.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// pcs: codici prodotto. Cancella tutti i file della cartella di download di ogni prodotto che ne ha una.
        /// </summary>
        public void CleanDashare(List<string> pcs)
        {
            lock (dbLock)
            {
                foreach (string pc in pcs)
                {
                    // An empty code stops the loop with an exception; products earlier in the list
                    // have already been cleaned by then.
                    if (string.IsNullOrEmpty(pc))
                    {
                        throw new ArgumentException("Codice prodotto mancante.");
                    }
                    // A product with no record in products.xml gets a temporary one, so its folder
                    // defaults to DirectoryDUS\<code>. With a record, a ProductDownloadPath stored
                    // there takes precedence.
                    DUSDownload download = ReadDBDownload().Find(d => Same(d.ProductCode, pc)) ?? new DUSDownload() { ProductCode = pc };
                    string productDir = ProductDir(download, DirectoryDUS);
                    if (!Directory.Exists(productDir))
                    {
                        continue;
                    }
                    // Only files directly in the folder are deleted; subfolders and their contents
                    // remain.
                    foreach (string file in Directory.GetFiles(productDir))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        /// <summary>
        /// pcs: codice prodotto, versione. Cancella i file scaricati del prodotto con ReleaseCode maggiore della versione.
        /// </summary>
        public void CleanDashareByVersion(List<string> pcs)
        {
            // Uses the first two list items, so a shorter list throws ArgumentOutOfRangeException;
            // passing a null brand lets sections of every brand match.
            CleanDashareByVersion(null, pcs[0], pcs[1]);
        }

        /// <summary>
        /// pcs: brand, codice prodotto, versione. Come CleanDashareByVersion, per le sole sezioni del brand.
        /// </summary>
        public void CleanDashareByVersionBrand(List<string> pcs)
        {
            // Uses the first three list items, brand first.
            CleanDashareByVersion(pcs[0], pcs[1], pcs[2]);
        }

        /// <summary>
        /// Segna come eliminate (---DELETED---) le sezioni scaricate i cui file sono stati cancellati dalla revoca.
        /// </summary>
        public void UpdateByRevocationInfo(List<DUSProductExt> products)
        {
            lock (dbLock)
            {
                List<DUSSection> sections = ReadDBFull();
                // Only Finished sections are checked. A section is marked when any one of its
                // updates matches a revoked product by ProductCode and LocalFileNameJob.
                foreach (DUSSection section in sections.FindAll(s => s.Status == QueueSectionStatus.Finished))
                {
                    foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                    {
                        if (products.Exists(p => Same(p.ProductCode, section.SectionUpdateInfo.ProductCode) && Same(p.LocalFileNameJob, update.LocalFileNameJob)))
                        {
                            // The marker replaces PackageDir; the status and the other fields stay
                            // as they were.
                            section.SectionUpdateInfo.PackageDir = "---DELETED---";
                        }
                    }
                }
                // Writes every time, even when no section was marked.
                WriteDB(sections);
            }
        }

        #endregion

        #region products.xml

        /// <summary>
        /// Holds the lock for the read only. Callers that change the list must hold the lock around
        /// both the read and the write, as the methods below do.
        /// </summary>
        public List<DUSDownload> ReadDBDownload()
        {
            lock (dbLock)
            {
                return database.ReadDBDwn(DirectoryDUS);
            }
        }

        public void WriteDBDwn(List<DUSDownload> downloads)
        {
            lock (dbLock)
            {
                Write(Path.Combine(DirectoryDUS, "products.xml"), downloads);
            }
        }

        /// <summary>
        /// Aggiorna descrizione e percorso dei prodotti scaricati (per ProductCode) o li aggiunge;
        /// la richiesta e l'abilitazione gia' salvate restano.
        /// </summary>
        public void WriteSectionsDwn(List<DUSDownload> downloads)
        {
            lock (dbLock)
            {
                // Matched by ProductCode, trimmed and case-insensitive. A new code is appended
                // with every field it carries, while a known one keeps its stored request, request
                // type and automatic flag.
                List<DUSDownload> products = ReadDBDownload();
                foreach (DUSDownload download in downloads)
                {
                    DUSDownload product = products.Find(d => Same(d.ProductCode, download.ProductCode));
                    if (product == null)
                    {
                        products.Add(download);
                    }
                    else
                    {
                        product.ProductDescription = download.ProductDescription;
                        product.ProductDownloadPath = download.ProductDownloadPath;
                    }
                }
                WriteDBDwn(products);
            }
        }

        /// <summary>
        /// I prodotti abilitati alle richieste automatiche che hanno una richiesta salvata.
        /// </summary>
        public List<DUSDownload> GetAutoRequests()
        {
            return ReadDBDownload().FindAll(d => d.ProductScheduledDownload && !string.IsNullOrEmpty(d.ProductRequest));
        }

        /// <summary>
        /// Narrows the automatic requests to the given codes, compared trimmed and
        /// case-insensitively; codes with no qualifying product are simply absent from the result.
        /// </summary>
        public List<DUSDownload> GetAutoRequests(List<string> pcs)
        {
            return GetAutoRequests().FindAll(d => pcs.Exists(pc => Same(pc, d.ProductCode)));
        }

        /// <summary>
        /// Uses the dirDUS argument instead of DirectoryDUS as the base for products that have no
        /// download path of their own.
        /// </summary>
        public List<DUSDownload> GetProductWithDynetOk(string dirDUS)
        {
            return ReadDBDownload().FindAll(d => File.Exists(Path.Combine(ProductDir(d, dirDUS), "dynet.ok")));
        }

        /// <summary>
        /// The folder test comes first because Directory.GetFiles throws on a missing folder; only
        /// .zip files directly in the folder count.
        /// </summary>
        public List<DUSDownload> GetProductWithZip(string dirDUS)
        {
            return ReadDBDownload().FindAll(d => Directory.Exists(ProductDir(d, dirDUS)) && Directory.GetFiles(ProductDir(d, dirDUS), "*.zip").Length > 0);
        }

        /// <summary>
        /// Only products already in products.xml are changed; unknown codes are ignored, not added.
        /// The file is rewritten even if nothing matched.
        /// </summary>
        public void WriteChangeAutoRequestDBDwn(bool isEnabled, List<string> pcs)
        {
            lock (dbLock)
            {
                List<DUSDownload> products = ReadDBDownload();
                foreach (DUSDownload product in products.FindAll(d => pcs.Exists(pc => Same(pc, d.ProductCode))))
                {
                    product.ProductScheduledDownload = isEnabled;
                }
                WriteDBDwn(products);
            }
        }

        /// <summary>
        /// Salva la richiesta (V1 o V2) nel prodotto che nomina (ProductCode, o Extension se manca),
        /// con ProductRequestType "ALL" per le richieste di tutti gli aggiornamenti.
        /// </summary>
        public void WriteNextRequestV2FromQueue(StringBuilder request, bool isAll)
        {
            lock (dbLock)
            {
                // Parsed only to find the product: an empty pc falls back to the trimmed
                // extension. Example: the V1 request "C1||L1| E1 |2|0|" gives pc "" and ext " E1
                // ", so the request is stored under "E1".
                Dictionary<string, string> fields = ParseRequest(request.ToString());
                string productCode = string.IsNullOrEmpty(fields["pc"]) ? fields["ext"].Trim() : fields["pc"];
                List<DUSDownload> products = ReadDBDownload();
                // A product stored under its extension this way is the case
                // SetCorrectProductCodeLineCodeExtensionCode recognises when it blanks a
                // ProductCode equal to the Extension.
                DUSDownload product = products.Find(d => Same(d.ProductCode, productCode));
                if (product == null)
                {
                    product = new DUSDownload() { ProductCode = productCode };
                    products.Add(product);
                }
                // The whole request text is stored as given and replaces any earlier one;
                // ProductScheduledDownload is not touched.
                product.ProductRequest = request.ToString();
                product.ProductRequestType = isAll ? "ALL" : string.Empty;
                WriteDBDwn(products);
            }
        }

        public void WriteNextRequest(SectionUpdateInfo[] sectionUpdateInfos, ClientStatus cs, CustomerCredentials cc, StringBuilder request, bool isAll)
        {
            WriteNextRequestV2FromQueue(request, isAll);
        }

        #endregion

        #region Prodotto

        /// <summary>
        /// Both sides are normalized on local copies, so the DUSProduct objects are not changed.
        /// Example: ProductCode "E1" with Extension "E1", and ProductCode "" with Extension "e1 ",
        /// both become ProductCode "" and Extension "E1"; they match if Brand and LineCode also
        /// match.
        /// </summary>
        public bool IsSameProduct(DUSProduct request, DUSProduct other)
        {
            string requestProductCode = request.ProductCode, requestLineCode = request.LineCode, requestExtension = request.Extension;
            string otherProductCode = other.ProductCode, otherLineCode = other.LineCode, otherExtension = other.Extension;
            SetCorrectProductCodeLineCodeExtensionCode(ref requestProductCode, ref requestLineCode, ref requestExtension);
            SetCorrectProductCodeLineCodeExtensionCode(ref otherProductCode, ref otherLineCode, ref otherExtension);
            return Same(request.Brand, other.Brand) && Same(requestProductCode, otherProductCode) && Same(requestLineCode, otherLineCode) && Same(requestExtension, otherExtension);
        }

        /// <summary>
        /// Codici come li conosce il backoffice: senza spazi, e senza ProductCode quando il servizio
        /// vi ha messo l'Extension (richiesta senza codice prodotto).
        /// </summary>
        public void SetCorrectProductCodeLineCodeExtensionCode(ref string productCode, ref string lineCode, ref string extension)
        {
            // Null becomes empty, so two missing values compare equal.
            productCode = (productCode ?? string.Empty).Trim();
            lineCode = (lineCode ?? string.Empty).Trim();
            extension = (extension ?? string.Empty).Trim();
            // The comparison ignores case. When both values are empty the code is already empty,
            // so nothing changes.
            if (string.Compare(productCode, extension, true) == 0)
            {
                productCode = string.Empty;
            }
        }

        #endregion

        #region news.xml

        public DUSNews ReadDBNews()
        {
            lock (dbLock)
            {
                DUSNews news = database.ReadDBNews(DirectoryDUS);
                // Null lists are replaced with empty ones inside the returned object. Callers can
                // then FindAll, Add and RemoveAll on them directly and write the same object back.
                news.DUSNewsProducts.DUSNewsProduct = news.DUSNewsProducts.DUSNewsProduct ?? new List<DUSNewsProduct>();
                news.DUSNewsCustoms.DUSNewsCustom = news.DUSNewsCustoms.DUSNewsCustom ?? new List<DUSNewsCustom>();
                return news;
            }
        }

        public List<DUSNewsProduct> GetAutoRequestsFeeds()
        {
            // One product entry can be both a feed and a pill; it is returned here only when
            // IsFeed and IsEnabled are both true.
            return ReadDBNews().DUSNewsProducts.DUSNewsProduct.FindAll(p => p.IsFeed && p.IsEnabled);
        }

        public List<DUSNewsProduct> GetAutoRequestsPills()
        {
            return ReadDBNews().DUSNewsProducts.DUSNewsProduct.FindAll(p => p.IsPill && p.IsEnabled);
        }

        public List<DUSNewsCustom> GetAutoRequestsCustomFeeds()
        {
            return ReadDBNews().DUSNewsCustoms.DUSNewsCustom.FindAll(c => c.IsEnabled);
        }

        /// <summary>
        /// Un prodotto ha una sola voce in news.xml (Brand, CustomerCode, ProductCode, LineCode,
        /// Extension), con IsFeed e IsPill.
        /// </summary>
        public DUSNewsProduct GetNews(DUSNewsProduct key)
        {
            // Matching uses all five key fields, trimmed and case-insensitive; the first match is
            // returned, or null if there is none.
            return ReadDBNews().DUSNewsProducts.DUSNewsProduct.Find(p => SameNews(p, key));
        }

        public void AddNews(DUSNewsProduct product)
        {
            lock (dbLock)
            {
                DUSNews news = ReadDBNews();
                List<DUSNewsProduct> products = news.DUSNewsProducts.DUSNewsProduct;
                // A matching entry is replaced as a whole, so the caller must supply IsFeed,
                // IsPill and every other field it wants to keep; otherwise the entry is appended.
                int i = products.FindIndex(p => SameNews(p, product));
                if (i >= 0)
                {
                    products[i] = product;
                }
                else
                {
                    products.Add(product);
                }
                // The whole news object is written back, custom feeds included, because both lists
                // live in news.xml.
                database.WriteDBNews(DirectoryDUS, news);
            }
        }

        public void DeleteNews(DUSNewsProduct key)
        {
            lock (dbLock)
            {
                DUSNews news = ReadDBNews();
                // Removes every matching entry, so a product that is both a feed and a pill loses
                // both at once.
                news.DUSNewsProducts.DUSNewsProduct.RemoveAll(p => SameNews(p, key));
                database.WriteDBNews(DirectoryDUS, news);
            }
        }

        /// <summary>
        /// Pills share the product entry with feeds, so this returns the same object GetNews would.
        /// </summary>
        public DUSNewsProduct GetPill(DUSNewsProduct key)
        {
            return GetNews(key);
        }

        /// <summary>
        /// Goes through AddNews, so it also replaces the feed settings of the same entry.
        /// </summary>
        public void AddPill(DUSNewsProduct product)
        {
            AddNews(product);
        }

        /// <summary>
        /// Same as DeleteNews, so the feed entry of that product is removed too.
        /// </summary>
        public void DeletePill(DUSNewsProduct key)
        {
            DeleteNews(key);
        }

        /// <summary>
        /// Un feed personalizzato e' identificato dal titolo.
        /// </summary>
        public DUSNewsCustom GetCustomNews(DUSNewsCustom key)
        {
            // The title match is trimmed and case-insensitive, so "News " and "news" are the same
            // feed.
            return ReadDBNews().DUSNewsCustoms.DUSNewsCustom.Find(c => Same(c.FeedTitle, key.FeedTitle));
        }

        public void AddCustomNews(DUSNewsCustom custom)
        {
            lock (dbLock)
            {
                DUSNews news = ReadDBNews();
                List<DUSNewsCustom> customs = news.DUSNewsCustoms.DUSNewsCustom;
                // Replaces the whole entry that has the same title, or appends a new one.
                int i = customs.FindIndex(c => Same(c.FeedTitle, custom.FeedTitle));
                if (i >= 0)
                {
                    customs[i] = custom;
                }
                else
                {
                    customs.Add(custom);
                }
                database.WriteDBNews(DirectoryDUS, news);
            }
        }

        public void DeleteCustomNews(DUSNewsCustom key)
        {
            lock (dbLock)
            {
                DUSNews news = ReadDBNews();
                // Removes every entry whose title matches.
                news.DUSNewsCustoms.DUSNewsCustom.RemoveAll(c => Same(c.FeedTitle, key.FeedTitle));
                database.WriteDBNews(DirectoryDUS, news);
            }
        }

        /// <summary>
        /// DFS\Feeds\&lt;Brand&gt;_&lt;CustomerCode&gt;_&lt;ProductCode&gt;_&lt;LineCode&gt;_&lt;Extension&gt;.xml come lo vedono i client.
        /// </summary>
        public string GetFeedFullName(DUSNewsProduct product)
        {
            // Example: Brand "B", CustomerCode null, ProductCode "P", LineCode "L" and Extension
            // "E" give "B__P_L_E.xml" under DirectoryDFS\Feeds.
            return Path.Combine(Path.Combine(DirectoryDFS, "Feeds"), NewsFileName(product));
        }

        /// <summary>
        /// Produces the same file name as GetFeedFullName, but under DirectoryDFSinternal. The file
        /// the service writes is therefore the one the clients are given.
        /// </summary>
        public string GetFeedFullNameInternal(DUSNewsProduct product)
        {
            return Path.Combine(Path.Combine(DirectoryDFSinternal, "Feeds"), NewsFileName(product));
        }

        /// <summary>
        /// Pills use the same name as feeds but in their own Pills folder, so one product can have
        /// both files.
        /// </summary>
        public string GetPillFullName(DUSNewsProduct product)
        {
            return Path.Combine(Path.Combine(DirectoryDFS, "Pills"), NewsFileName(product));
        }

        public string GetPillFullNameInternal(DUSNewsProduct product)
        {
            return Path.Combine(Path.Combine(DirectoryDFSinternal, "Pills"), NewsFileName(product));
        }

        /// <summary>
        /// The title is sanitized after ".xml" is appended. Example: "News/Promo" becomes
        /// "News_Promo.xml".
        /// </summary>
        public string GetCustomFeedFullName(string feedTitle)
        {
            return Path.Combine(Path.Combine(DirectoryDFS, "CustomFeeds"), FileName(feedTitle + ".xml"));
        }

        public string GetCustomFeedFullNameInternal(string feedTitle)
        {
            return Path.Combine(Path.Combine(DirectoryDFSinternal, "CustomFeeds"), FileName(feedTitle + ".xml"));
        }

        #endregion

        #region Private

        /// <summary>
        /// Shared by DeleteQueued and DeleteErrorNotComplete; the write happens only if RemoveAll
        /// removed at least one section.
        /// </summary>
        private void RemoveSections(QueueSectionStatus status)
        {
            lock (dbLock)
            {
                List<DUSSection> sections = ReadDBFull();
                if (sections.RemoveAll(s => s.Status == status) > 0)
                {
                    WriteDB(sections);
                }
            }
        }

        /// <summary>
        /// A null brand matches any brand. Only Finished sections of the product are used, and only
        /// files are deleted; the queue entries themselves are left unchanged.
        /// </summary>
        private void CleanDashareByVersion(string brand, string productCode, string version)
        {
            lock (dbLock)
            {
                foreach (DUSSection section in GetSectionByStatus(QueueSectionStatus.Finished))
                {
                    if (Same(section.SectionUpdateInfo.ProductCode, productCode) && (brand == null || Same(section.Brand, brand)))
                    {
                        foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                        {
                            // The comparison is ordinal, character by character. Example: a
                            // ReleaseCode of "2.1" is greater than version "2.0", so that file is
                            // deleted; equal or lower releases are kept.
                            if (string.CompareOrdinal(update.ReleaseCode, version) > 0)
                            {
                                // The custom download path takes precedence over
                                // DirectoryDUS\<ProductCode>, matching where ToSection placed the
                                // file.
                                File.Delete(Path.Combine(string.IsNullOrEmpty(update.LocalDirJobCustom) ? update.LocalDirJob : update.LocalDirJobCustom, update.LocalFileNameJob));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converte una sezione del backoffice nella sezione di coda: una GuidJob per file, URL assoluto
        /// dal primo sito, file in DirectoryDUS\&lt;ProductCode&gt; (e in downloadPath se dato). Brand e
        /// UpdateType vengono dalla richiesta salvata in products.xml per il prodotto.
        /// </summary>
        private DUSSection ToSection(SectionUpdateInfo u, string customerCode, string numProduct, string downloadPath)
        {
            // Reads products.xml once for every section converted. A missing product or an empty
            // request leaves the defaults from ParseRequest.
            DUSDownload product = ReadDBDownload().Find(d => Same(d.ProductCode, u.ProductCode));
            Dictionary<string, string> request = ParseRequest(product == null ? string.Empty : product.ProductRequest);
            int updateType;
            // TryParse leaves updateType at 0 when ut is empty or not a number.
            int.TryParse(request["ut"], out updateType);

            DUSSection section = new DUSSection();
            // Each section gets a fresh SectionGuid; SetSameGUidToSameProduct may later replace it
            // to group it with others.
            section.SectionGuid = Guid.NewGuid();
            section.Status = QueueSectionStatus.Queued;
            section.CustomerCode = customerCode;
            section.NumProduct = numProduct;
            section.Brand = request["br"];
            section.UpdateType = updateType;
            // Downloads start from the first site; SiteMax is the last valid index, so 3 sites
            // give 2.
            section.Site = 0;
            section.SiteMax = u.Sites.Length - 1;

            QueueSectionUpdateInfo info = new QueueSectionUpdateInfo();
            info.PackageDir = u.PackageDir;
            info.SectionName = u.SectionName;
            info.ProductCode = u.ProductCode;
            info.ProductDescription = u.ProductDescription;
            info.LineCode = u.LineCode;
            info.Extension = u.Extension;
            info.DescriptionHTML = u.DescriptionHTML;
            info.DocumentUrl = u.DocumentUrl;
            info.ReleaseDate = u.ReleaseDate;
            info.ReleaseCode = u.ReleaseCode;
            // Converted by numeric value, so the two enums must keep the same numbers.
            info.PackageType = (QueuePackageTypes)(int)u.PackageType;
            info.Sites = Array.ConvertAll(u.Sites, s => new QueueSiteUpdateInfo() { Name = s.Name, URL = s.URL });
            info.Updates = Array.ConvertAll(u.Updates, update =>
            {
                Uri packageUrl = new Uri(new Uri(u.Sites[0].URL), update.PackageUrl);
                QueueUpdateInfo q = new QueueUpdateInfo();
                // Each file gets its own GuidJob, and the first one becomes part of the Key that
                // WriteSections matches on.
                q.GuidJob = Guid.NewGuid();
                q.PackageUrlRel = update.PackageUrl;
                q.PackageUrl = packageUrl.AbsoluteUri;
                q.LocalFileNameJob = packageUrl.Segments[packageUrl.Segments.Length - 1];
                q.LocalDirJob = Path.Combine(DirectoryDUS, u.ProductCode);
                // Stored even when empty; TargetDir and the cleanup code fall back to LocalDirJob
                // in that case.
                q.LocalDirJobCustom = downloadPath;
                q.Description = update.Description;
                q.Size = update.Size;
                q.Crc = update.Crc;
                q.ReleaseCode = update.ReleaseCode;
                q.Modules = update.Modules == null ? null : Array.ConvertAll(update.Modules, m => new QueueModuleOut() { Code = m.Code, Version = m.Version, MinVersion = m.MinVersion });
                // Array.ConvertAll runs this lambda once per update, so BytesOriginal ends as the
                // sum of all sizes.
                info.BytesOriginal += update.Size;
                return q;
            });
            section.SectionUpdateInfo = info;
            return section;
        }

        /// <summary>
        /// I campi di una richiesta V1 (cc|pc|lc|ext|np|ut|dp|…) o V2 (br:|cc:|pc:|…); brand "Melreno" se manca,
        /// come in Presenter.RequestParse.
        /// </summary>
        private static Dictionary<string, string> ParseRequest(string request)
        {
            // V1 requests are positional: the Nth '|'-separated field goes to keys[N].
            string[] keys = { "cc", "pc", "lc", "ext", "np", "ut", "dp" };
            Dictionary<string, string> fields = new Dictionary<string, string>();
            foreach (string key in keys)
            {
                fields[key] = string.Empty;
            }
            // Default brand: V1 requests never set br, and V2 requests set it only with a
            // non-empty value.
            fields["br"] = "Melreno";
            string[] parts = request.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                // The limit of 2 keeps any further ':' inside the value.
                string[] keyValue = parts[i].Split(new char[] { ':' }, 2);
                // The format is decided on the whole request: any "cc:" makes it V2. Example: V1
                // "C1|P1|L1|E1|2|5|D" fills cc through dp in order and ignores extra fields; V2
                // "br:X|cc:C1|ut:3" sets br, cc and ut and leaves the rest empty.
                if (!request.Contains("cc:"))
                {
                    if (i < keys.Length)
                    {
                        fields[keys[i]] = parts[i];
                    }
                }
                else if (keyValue.Length == 2 && keyValue[1].Length > 0 && fields.ContainsKey(keyValue[0]))
                {
                    // Pairs with an empty value or an unknown key are skipped, so the defaults
                    // stay.
                    fields[keyValue[0]] = keyValue[1];
                }
            }
            return fields;
        }

        /// <summary>
        /// Serializza come RENVITIX.Common.Utils.Database.WriteDBNews, con gli stessi tentativi.
        /// </summary>
        private void Write<T>(string fullName, T value)
        {
            // Holds the last failure; it is cleared on success so a retry that works leaves
            // nothing to throw.
            Exception exThrow = null;
            // Makes up to 101 attempts (0 through 100) with no pause between them.
            for (int tentative = 0; tentative <= 100; tentative++)
            {
                try
                {
                    // FileMode.Create truncates an existing file; the sharing flags let other
                    // processes keep the file open while it is rewritten.
                    using (FileStream writer1 = new FileStream(fullName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    {
                        // Disposing the StreamWriter first flushes the serialized text into the
                        // FileStream before the stream closes.
                        using (StreamWriter writer2 = new StreamWriter(writer1))
                        {
                            new XmlSerializer(typeof(T)).Serialize(writer2, value);
                        }
                    }
                    exThrow = null;
                    break;
                }
                catch (Exception ex)
                {
                    exThrow = ex;
                }
            }
            // Reached only when every attempt failed; the last exception is logged and passed on
            // to the caller.
            if (exThrow != null)
            {
                utils.DebugWriteException(exThrow);
                throw exThrow;
            }
        }

        /// <summary>
        /// Example: "g1|D1|j1". Sections sharing g1 and D1 still differ by their first GuidJob j1,
        /// and a section with no updates ends with an empty part.
        /// </summary>
        private static string Key(DUSSection section)
        {
            QueueUpdateInfo[] updates = section.SectionUpdateInfo.Updates;
            return section.SectionGuid + "|" + section.SectionUpdateInfo.PackageDir + "|" + (updates.Length > 0 ? updates[0].GuidJob.ToString() : string.Empty);
        }

        /// <summary>
        /// Returns from the first iteration, so only the first update decides; with no updates the
        /// result is an empty string.
        /// </summary>
        private static string TargetDir(DUSSection section)
        {
            foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
            {
                return string.IsNullOrEmpty(update.LocalDirJobCustom) ? update.LocalDirJob : update.LocalDirJobCustom;
            }
            return string.Empty;
        }

        /// <summary>
        /// ProductDownloadPath, when set, replaces the default dirDUS\&lt;ProductCode&gt;.
        /// </summary>
        private static string ProductDir(DUSDownload download, string dirDUS)
        {
            return string.IsNullOrEmpty(download.ProductDownloadPath) ? Path.Combine(dirDUS, download.ProductCode) : download.ProductDownloadPath;
        }

        /// <summary>
        /// Null and empty are equal, and surrounding spaces and case are ignored, so " P1" equals
        /// "p1".
        /// </summary>
        private static bool Same(string a, string b)
        {
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameNews(DUSNewsProduct a, DUSNewsProduct b)
        {
            return Same(a.Brand, b.Brand) && Same(a.CustomerCode, b.CustomerCode) && Same(a.ProductCode, b.ProductCode) && Same(a.LineCode, b.LineCode) && Same(a.Extension, b.Extension);
        }

        /// <summary>
        /// Null fields format as empty text, which leaves consecutive underscores.
        /// </summary>
        private static string NewsFileName(DUSNewsProduct product)
        {
            return FileName(string.Format("{0}_{1}_{2}_{3}_{4}.xml", product.Brand, product.CustomerCode, product.ProductCode, product.LineCode, product.Extension));
        }

        /// <summary>
        /// Every character not allowed in a file name becomes '_'. Path separators are among them,
        /// so the result stays a single name inside the target folder.
        /// </summary>
        private static string FileName(string name)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name;
        }

        #endregion
    }
}
