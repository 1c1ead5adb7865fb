using System;
using System.Collections.Generic;
using System.IO;

namespace GeoAddressStore.Archive
{
    /// <summary>
    /// One entry of an archive: its name inside the archive and its decrypted content. The stream
    /// can be read only while the archive it came from is open.
    /// </summary>
    public class ZipfileStreamItem
    {
        public string FileName { get; set; }
        public Stream FileStream { get; set; }
    }

    /// <summary>
    /// Event data for one zip code CSV entry.
    /// </summary>
    public class CsvZipcodesWrapper : EventArgs
    {
        public ZipfileStreamItem CsvFileStreamItem { get; set; }
    }

    /// <summary>
    /// Event data for one address CSV entry.
    /// </summary>
    public class CsvAddressesWrapper : EventArgs
    {
        public ZipfileStreamItem CsvFileStreamItem { get; set; }
    }

    /// <summary>
    /// Event data for one shapefile: its .shp entry and the entries of its other parts.
    /// </summary>
    public class ShapefileParcelsWrapper : EventArgs
    {
        public List<ZipfileStreamItem> ShapeFileStreamItems { get; set; }
    }
}
