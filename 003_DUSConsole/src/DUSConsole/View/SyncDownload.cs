namespace DUSConsole.View
{
    /// <summary>
    /// One row of FormDownloads: an update of a downloaded section, with the columns of the
    /// service's rep.log report (Nome, Bytes scaricati, Dim. originale, Esito). The grid makes
    /// one column per property.
    /// </summary>
    internal class SyncDownload
    {
        public string Sezione { get; set; }
        public string Nome { get; set; }
        public int BytesScaricati { get; set; }
        public int Dimensione { get; set; }
        public string Esito { get; set; }
    }
}
