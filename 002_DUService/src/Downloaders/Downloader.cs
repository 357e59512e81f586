/*
 * Downloads the files of queued update sections over HTTP, one file at a time, and reports
 * progress back into the sections. AddToDownloaderFromQueue turns each QueueUpdateInfo into a job,
 * and StartNext hands the first Queued job to a background thread. That thread runs Run, which
 * streams the file into its cache file, copies it to the destination and marks it Ended or Error;
 * its finally calls StartNext again, so the queue chains itself. A periodic caller copies job
 * state into the sections with CheckCompletedJobs and moves failed jobs to the next site with
 * CheckAndStartJobs. Suspend, Cancel and Complete change the state and abort the request, and the
 * job thread stops when it sees the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using DUS.Plugin;
using RENVITIX.Common.Model;

namespace DUService.Downloaders
{
    /// <summary>
    /// Motore di download della coda: un job per ogni QueueUpdateInfo (GuidJob), scaricato via HTTP
    /// in Cache\ProductCode\LocalFileNameJob e, a trasferimento finito, copiato in
    /// LocalDirJob\LocalFileNameJob. I job vanno uno alla volta su un thread in background.
    /// Il timer e il thread TCP lo chiamano insieme: ogni accesso ai job passa per jobsLock.
    /// </summary>
    public class Downloader : IDisposable
    {
        // Stati del provider HTTP: Download.State e QueueUpdateInfo.Status usano gli stessi valori.
        private const string Queued = "Queued";
        private const string Working = "Working";
        private const string Suspended = "Suspended";
        private const string Error = "Error";
        private const string Ended = "Ended";
        private const string EndedWithError = "EndedWithError";

        // giri completi sui siti prima dell'errore (lo stesso 3 che ServiceCore scrive in caso di stallo)
        private const int MaxRetry = 3;

        /// <summary>
        /// Pairs the Download shown to callers with the queue entry and section it came from.
        /// Request holds the HTTP request in flight so that StopJobs and Dispose can abort it.
        /// </summary>
        private class Job
        {
            public Download Download = new Download();
            public QueueUpdateInfo Update;
            public DUSSection Section;
            public string CacheFile;
            /// <summary>
            /// Adds up the time of every attempt, across site changes and resumes.
            /// </summary>
            public TimeSpan Duration;
            public HttpWebRequest Request;
            // vero finche' il thread del job non e' uscito, anche dopo Suspend o Cancel
            public bool Running;
        }

        private readonly object jobsLock = new object();
        private readonly List<Job> jobs = new List<Job>();
        private readonly DownloaderProvider provider;
        /// <summary>
        /// Once set by Dispose, StartNext starts no further job.
        /// </summary>
        private bool disposed;

        public Constants Constants { get; set; }
        public RENVITIX.Common.Utils.Console Utils { get; set; }
        public ProxySetup Proxy { get; set; }
        public string RegistrySharePathFullResult { get; set; }
        public DUService.Database.Manager DbManager { get; set; }

        /// <summary>
        /// The provider is only used by Initialize to log that BITS falls back to HTTP; every
        /// download runs on HTTP.
        /// </summary>
        public Downloader(DownloaderProvider provider)
        {
            this.provider = provider;
        }

        public void Initialize()
        {
            if (provider == DownloaderProvider.BITS)
            {
                Utils.DebugWrite("Downloader: BITS non disponibile su questo sistema, uso il provider HTTP.");
            }
        }

        /// <summary>
        /// Crea un job per ogni file delle sezioni, le segna Working e le salva; i job finiti del giro precedente escono dalla lista.
        /// </summary>
        public void AddToDownloaderFromQueue(List<DUSSection> sections)
        {
            lock (jobsLock)
            {
                // Ended jobs from earlier rounds are dropped here. Unfinished ones stay, together
                // with any thread still running them.
                jobs.RemoveAll(j => IsEnded(j.Download.State));
                foreach (DUSSection section in sections)
                {
                    section.Status = QueueSectionStatus.Working;
                    section.TimeStart = DateTime.Now;
                    foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                    {
                        // An existing GuidJob is kept, so a re-added update keeps its identity;
                        // only updates without one get a new Guid.
                        if (update.GuidJob == Guid.Empty)
                        {
                            update.GuidJob = Guid.NewGuid();
                        }
                        update.Status = Queued;

                        Job job = new Job();
                        job.Update = update;
                        job.Section = section;
                        job.CacheFile = GetCacheFile(section, update);
                        job.Download.GuidJob = update.GuidJob;
                        job.Download.State = Queued;
                        // The queue's Size is the first estimate; Run replaces FileSize and
                        // CompletedBytes with the server's length once the response arrives.
                        job.Download.FileSize = update.Size;
                        job.Download.CompletedBytes = update.Size;
                        job.Download.FileLocalPath = update.LocalFileNameJob;
                        job.Download.FileFullNameLocalPath = Path.Combine(update.LocalDirJob, update.LocalFileNameJob);
                        job.Download.FileRemotePath = update.PackageUrl;
                        jobs.Add(job);
                        Utils.DebugWrite("Downloader job " + update.GuidJob + ": " + update.PackageUrl);
                    }
                }
            }
            // The sections are written after the lock is released. StartNext then picks the first
            // Queued job, unless a job thread is still running.
            DbManager.WriteSections(sections);
            StartNext();
        }

        /// <summary>
        /// Copia nei QueueUpdateInfo lo stato dei job (Status, BytesScaricati, Duration, PackageUrl) e nelle sezioni Site e Retry.
        /// Vero se qualcosa e' cambiato.
        /// </summary>
        public bool CheckCompletedJobs(List<DUSSection> sections)
        {
            bool changed = false;
            lock (jobsLock)
            {
                foreach (DUSSection section in sections)
                {
                    foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                    {
                        // Updates with no job, either never added or dropped as ended by a later
                        // AddToDownloaderFromQueue, are left unchanged.
                        Job job = jobs.Find(j => j.Download.GuidJob == update.GuidJob);
                        if (job == null)
                        {
                            continue;
                        }
                        // The comparison only decides the return value; the copy below runs in
                        // either case, and Duration is copied without being compared.
                        if (update.Status != job.Download.State || update.BytesScaricati != (int)job.Download.TransferedBytes ||
                            update.PackageUrl != job.Download.FileRemotePath || section.Site != job.Section.Site || section.Retry != job.Section.Retry)
                        {
                            changed = true;
                        }
                        update.Status = job.Download.State;
                        update.BytesScaricati = (int)job.Download.TransferedBytes;
                        update.Duration = job.Duration;
                        update.PackageUrl = job.Download.FileRemotePath;
                        section.Site = job.Section.Site;
                        section.Retry = job.Section.Retry;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// Un job in errore passa al sito seguente della sezione (URL del sito + PackageUrlRel); finiti i siti
        /// si riparte dal primo con Retry + 1; dopo MaxRetry giri il job finisce con errore. Poi avvia il job seguente.
        /// </summary>
        public void CheckAndStartJobs(List<DUSSection> sections)
        {
            lock (jobsLock)
            {
                List<DUSSection> moved = new List<DUSSection>();
                // Only jobs in Error are handled here. Each one is either moved to another site
                // and queued again, or closed after MaxRetry rounds.
                foreach (Job job in jobs.FindAll(j => j.Download.State == Error))
                {
                    DUSSection section = job.Section;
                    // la sezione passa al sito seguente una volta sola per controllo, anche con più file in errore
                    if (!moved.Contains(section))
                    {
                        moved.Add(section);
                        // Trace with SiteMax 1 (sites 0 and 1): Site 1 with Retry 0 fails, Site
                        // becomes 2 > 1, so Retry becomes 1 and Site goes back to 0. When Retry
                        // reaches 3, Site stays at SiteMax and the check below closes the job.
                        section.Site++;
                        if (section.Site > section.SiteMax)
                        {
                            section.Retry++;
                            section.Site = section.Retry < MaxRetry ? 0 : section.SiteMax;
                        }
                    }
                    // This check runs for every job in Error, including a second job of a section
                    // already moved in this call, so all of them end together.
                    if (section.Retry >= MaxRetry)
                    {
                        job.Download.State = EndedWithError;
                        Utils.DebugWrite("Downloader job " + job.Download.GuidJob + " in errore dopo " + MaxRetry + " giri sui siti.");
                        continue;
                    }
                    // Every unfinished job of the section gets the new site's URL, so queued ones
                    // start from there too. Sites needs an entry for each index up to SiteMax, and
                    // a job already running keeps the URL it read at its start.
                    foreach (Job sectionJob in jobs.FindAll(j => j.Section == section && !IsEnded(j.Download.State)))
                    {
                        sectionJob.Download.FileRemotePath = section.SectionUpdateInfo.Sites[section.Site].URL + sectionJob.Update.PackageUrlRel;
                    }
                    // TransferedBytes is kept when the job is requeued, so Run asks the new site
                    // only for the remaining bytes through a Range header.
                    job.Download.State = Queued;
                    Utils.DebugWrite("Downloader job " + job.Download.GuidJob + " sito " + section.Site + " tentativo " + section.Retry + ": " + job.Download.FileRemotePath);
                }
            }
            // StartNext takes the first Queued job in list order, which is not necessarily the one
            // just requeued.
            StartNext();
        }

        /// <summary>
        /// Vero quando nessun file delle sezioni ha un job ancora vivo nel downloader.
        /// </summary>
        public bool CheckSectionNullorEmpty(List<DUSSection> sections)
        {
            // Reads the live job list, unlike CheckSectionEnded, which reads statuses copied by
            // CheckCompletedJobs. Updates with no job count as finished, so sections never added
            // give true.
            lock (jobsLock)
            {
                foreach (DUSSection section in sections)
                {
                    foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                    {
                        if (jobs.Exists(j => j.Download.GuidJob == update.GuidJob && !IsEnded(j.Download.State)))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sees only the statuses copied by the last CheckCompletedJobs; empty sections give true.
        /// </summary>
        public bool CheckSectionEnded(List<DUSSection> sections)
        {
            foreach (DUSSection section in sections)
            {
                foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                {
                    if (!IsEnded(update.Status))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Any status other than Ended counts, including Queued and Working, so the result means
        /// something only after the sections have ended. Empty sections give false.
        /// </summary>
        public bool CheckifError(List<DUSSection> sections)
        {
            foreach (DUSSection section in sections)
            {
                foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
                {
                    if (update.Status != Ended)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes both the destination and the cache copy of each file. It runs without jobsLock
        /// and leaves the job list untouched.
        /// </summary>
        public void DeleteFileAndCache(DUSSection section)
        {
            foreach (QueueUpdateInfo update in section.SectionUpdateInfo.Updates)
            {
                foreach (string file in new string[] { Path.Combine(update.LocalDirJob, update.LocalFileNameJob), GetCacheFile(section, update) })
                {
                    if (File.Exists(file))
                    {
                        Utils.DebugWrite("Downloader File.Delete: " + file);
                        File.Delete(file);
                    }
                }
            }
        }

        public List<Download> GetDownloads()
        {
            List<Download> downloads = new List<Download>();
            lock (jobsLock)
            {
                foreach (Job job in jobs)
                {
                    // Each Download is copied under the lock so that callers can read the copies
                    // without it; IsWorking is derived from State.
                    Download d = job.Download;
                    downloads.Add(new Download
                    {
                        GuidJob = d.GuidJob,
                        State = d.State,
                        Progress = d.Progress,
                        TransferedBytes = d.TransferedBytes,
                        CompletedBytes = d.CompletedBytes,
                        FileSize = d.FileSize,
                        FileLocalPath = d.FileLocalPath,
                        FileRemotePath = d.FileRemotePath,
                        FileFullNameLocalPath = d.FileFullNameLocalPath,
                        StatusMessage = d.StatusMessage,
                        LastError = d.LastError,
                        IsWorking = d.State == Working
                    });
                }
            }
            return downloads;
        }

        public void ResumeJobs(List<Guid> guids)
        {
            lock (jobsLock)
            {
                // Only Suspended jobs are resumed. The cache file and TransferedBytes are kept, so
                // Run continues with a Range request.
                foreach (Job job in jobs.FindAll(j => guids.Contains(j.Download.GuidJob) && j.Download.State == Suspended))
                {
                    job.Download.State = Queued;
                    job.Download.StatusMessage = null;
                }
            }
            StartNext();
        }

        public void SuspendJobs(List<Guid> guids)
        {
            StopJobs(guids, Suspended, "Sospeso");
        }

        public void CancelJobs(List<Guid> guids)
        {
            StopJobs(guids, EndedWithError, "Annullato");
        }

        /// <summary>
        /// Il provider HTTP consegna ogni file appena trasferito: Complete chiude i job non ancora finiti,
        /// senza file, come BITS fa con i file non trasferiti.
        /// </summary>
        public void CompleteJobs(List<Guid> guids)
        {
            StopJobs(guids, EndedWithError, "Completato prima della fine del trasferimento");
        }

        public void Dispose()
        {
            lock (jobsLock)
            {
                // The flag stops StartNext. Aborting makes a blocked GetResponse or Read throw,
                // and because the state is still Working, the thread records Error before it
                // exits.
                disposed = true;
                foreach (Job job in jobs)
                {
                    if (job.Request != null)
                    {
                        job.Request.Abort();
                    }
                }
            }
        }

        private void StopJobs(List<Guid> guids, string state, string message)
        {
            lock (jobsLock)
            {
                // Jobs that have already ended are skipped, so a stop never overwrites Ended.
                foreach (Job job in jobs.FindAll(j => guids.Contains(j.Download.GuidJob) && !IsEnded(j.Download.State)))
                {
                    // The state changes before the abort: Run checks it after each block, and its
                    // catch leaves a state other than Working untouched, so the stop state
                    // survives the resulting exception.
                    job.Download.State = state;
                    job.Download.StatusMessage = message;
                    if (job.Request != null)
                    {
                        job.Request.Abort();
                    }
                }
            }
            // While the stopped thread is still alive, its Running flag keeps this call from
            // starting anything; that thread's finally starts the next job.
            StartNext();
        }

        private static bool IsEnded(string state)
        {
            return state == Ended || state == EndedWithError;
        }

        private string GetCacheFile(DUSSection section, QueueUpdateInfo update)
        {
            // Cache files are grouped by ProductCode under RegistrySharePathFullResult.
            return Path.Combine(RegistrySharePathFullResult, "Cache", section.SectionUpdateInfo.ProductCode, update.LocalFileNameJob);
        }

        // un job alla volta, nell'ordine della coda
        private void StartNext()
        {
            lock (jobsLock)
            {
                // Running is checked, not State, so a suspended or cancelled job whose thread has
                // not exited still blocks a new start; two job threads never run at once.
                if (disposed || jobs.Exists(j => j.Running))
                {
                    return;
                }
                Job job = jobs.Find(j => j.Download.State == Queued);
                if (job != null)
                {
                    // Set under the lock before the thread starts, so a concurrent StartNext
                    // cannot pick the same job.
                    job.Download.State = Working;
                    job.Running = true;
                    Thread thread = new Thread(Run);
                    // A background thread does not keep the process alive at shutdown.
                    thread.IsBackground = true;
                    thread.Start(job);
                }
            }
        }

        private void Run(object state)
        {
            Job job = (Job)state;
            DateTime start = DateTime.Now;
            string url;
            long done;
            // The URL and offset are read once, so a later site change by CheckAndStartJobs only
            // affects the next attempt.
            lock (jobsLock)
            {
                url = job.Download.FileRemotePath;
                done = job.Download.TransferedBytes;
            }
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                SetProxy(request);
                // A resumed or requeued job asks only for the bytes from the offset on.
                if (done > 0)
                {
                    request.AddRange(done);
                }
                lock (jobsLock)
                {
                    // The job may have been stopped between StartNext and here. Returning inside
                    // the try still runs finally, which clears Running and starts the next job.
                    if (job.Download.State != Working)
                    {
                        return;
                    }
                    job.Request = request;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(job.CacheFile));
                // OpenOrCreate keeps the bytes already in the cache file, so a resume can append
                // to them.
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = new FileStream(job.CacheFile, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    // il sito non riprende dal byte chiesto: si ricomincia da capo
                    if (response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        done = 0;
                    }
                    // Cuts the file to the bytes being kept: everything past done is removed, or
                    // the whole file when restarting from zero.
                    output.SetLength(done);
                    output.Position = done;
                    // For a 206 reply, ContentLength is only the remaining part: done 400 with
                    // ContentLength 600 gives a total of 1000. When the length is unknown (-1),
                    // the queue's Size is used.
                    long total = response.ContentLength < 0 ? job.Update.Size : done + response.ContentLength;
                    lock (jobsLock)
                    {
                        job.Download.TransferedBytes = done;
                        job.Download.CompletedBytes = total;
                        job.Download.FileSize = total;
                    }
                    byte[] buffer = new byte[65536];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        lock (jobsLock)
                        {
                            // A Suspend or Cancel is noticed here after each block of up to 64 KB,
                            // and the partial cache file is left for a resume.
                            if (job.Download.State != Working)
                            {
                                return;
                            }
                            job.Download.TransferedBytes = done;
                            // Capped at 100: 250 of 1000 bytes gives 25, and a total of 0 shows 0.
                            job.Download.Progress = total > 0 ? Math.Min(100.0, 100.0 * done / total) : 0;
                        }
                    }
                    // Checked only when the server gave a length; a short transfer then becomes an
                    // Error through the catch.
                    if (response.ContentLength >= 0 && done != total)
                    {
                        throw new IOException("Trasferimento incompleto: " + done + " di " + total + " bytes.");
                    }
                }
                Directory.CreateDirectory(job.Update.LocalDirJob);
                // Overwrites the destination; the cache copy stays until DeleteFileAndCache
                // removes it.
                File.Copy(job.CacheFile, job.Download.FileFullNameLocalPath, true);
                lock (jobsLock)
                {
                    // A stop that arrived during the copy keeps its own state, even though the
                    // file has been copied.
                    if (job.Download.State == Working)
                    {
                        job.Download.State = Ended;
                        job.Download.CompletedBytes = done;
                        job.Download.FileSize = done;
                        job.Download.Progress = 100;
                        job.Download.StatusMessage = null;
                    }
                }
                Utils.DebugWrite("Downloader job " + job.Download.GuidJob + " terminato: " + done + " bytes.");
            }
            catch (Exception e)
            {
                lock (jobsLock)
                {
                    // Stop states such as Suspended or EndedWithError are kept; only a job that
                    // failed while Working goes to Error, for CheckAndStartJobs to retry.
                    if (job.Download.State == Working)
                    {
                        job.Download.State = Error;
                        job.Download.LastError = e.Message;
                        job.Download.StatusMessage = url + ": " + e.Message;
                    }
                }
                Utils.DebugWrite("Downloader job " + job.Download.GuidJob + " " + url + ": " + e.Message);
            }
            finally
            {
                lock (jobsLock)
                {
                    // Duration grows with every attempt. Running is cleared inside this lock, so
                    // the StartNext call below can start the next Queued job.
                    job.Duration += DateTime.Now - start;
                    job.Request = null;
                    job.Running = false;
                }
                StartNext();
            }
        }

        private void SetProxy(HttpWebRequest request)
        {
            // Proxy must be set. A ProxySet value not listed below leaves the request's own proxy
            // setting in place.
            switch (Proxy.ProxySet)
            {
                case ProxySetType.Default:
                    request.Proxy = WebRequest.DefaultWebProxy;
                    break;
                case ProxySetType.DefaultSystem:
                    request.Proxy = WebRequest.GetSystemWebProxy();
                    break;
                case ProxySetType.Manual:
                    request.Proxy = new WebProxy(Proxy.ProxyAddress, Proxy.ProxyPort);
                    break;
                case ProxySetType.ForceNone:
                    request.Proxy = null;
                    break;
            }
            // Credentials are attached only when a proxy is in use and a user name is set, so
            // ForceNone never sends them.
            if (request.Proxy != null && !string.IsNullOrEmpty(Proxy.ProxyUser))
            {
                request.Proxy.Credentials = new NetworkCredential(Proxy.ProxyUser, Proxy.ProxyPassword, Proxy.ProxyDomain);
            }
        }
    }
}
