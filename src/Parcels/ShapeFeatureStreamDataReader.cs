/*
 * Reads shapefile features from streams taken out of a zip archive instead of from a file path.
 * The constructor sorts the archive entries by extension into one stream provider per shapefile
 * component, then builds a single registry from them. ReadShapeFileFeatures opens a reader over
 * that registry and returns every feature inside the file's own bounds, so the constructor's work
 * must be complete before any read. Dispose releases the reader and drops every held reference.
 */
using GeoAddressStore.Archive;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.ShapeFile.Extended;
using NetTopologySuite.IO.ShapeFile.Extended.Entities;
using NetTopologySuite.IO.Streams;
using System;
using System.Collections.Generic;
using System.IO;

namespace GeoAddressStore.Parcels
{

    public class ShapeFeatureStreamDataReader : IShapeFileFeatureDataReader
    {
        ShapeDataReader _shapeDataReader = null;

        private ShapefileStreamProviderRegistry _streamProviderRegistry;

        /// <summary>
        /// Each provider stays null when its component is absent from the archive, and is passed to
        /// the registry as null.
        /// </summary>
        IStreamProvider _shapeStream = null;
        IStreamProvider _dataStream = null;
        IStreamProvider _indexStream = null;
        IStreamProvider _dataEncodingStream = null;
        IStreamProvider _projectionStream = null;
        IStreamProvider _spatialIndexStream = null;
        IStreamProvider _spatialIndexIndexStream = null;

        public ShapeFeatureStreamDataReader(List<ZipfileStreamItem> shapeFileStreamList)
        {
            foreach(ZipfileStreamItem zipStreamItem in shapeFileStreamList)
            {
                // An entry whose name or stream throws while being sorted is skipped without any
                // report.
                try { 
                    // Uppercasing makes the match case-insensitive, so "parcels.shp" and
                    // "PARCELS.SHP" both fill the shape stream; when two entries share an
                    // extension the later one wins, and other extensions are ignored.
                    string extension = Path.GetExtension(zipStreamItem.FileName).ToUpper();
                    switch (extension)
                    {
                        case ".SHP":
                            _shapeStream = new ZipFileStreamProvider("SHAPESTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".DBF":
                            _dataStream = new ZipFileStreamProvider("DATASTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".SHX":
                            _indexStream = new ZipFileStreamProvider("INDEXSTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".CPG":
                            _dataEncodingStream = new ZipFileStreamProvider("DATAENCODINGSTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".PRJ":
                            _projectionStream = new ZipFileStreamProvider("PROJECTIONSTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".SBN":
                            _spatialIndexStream = new ZipFileStreamProvider("SPATIALINDEXSTREAM", zipStreamItem.FileStream, true);
                            break;
                        case ".SBX":
                            _spatialIndexIndexStream = new ZipFileStreamProvider("SPATIALINDEXINDEXSTREAM", zipStreamItem.FileStream, true);
                            break;
                    } 
                }
                catch (Exception)
                {
                }
            }
            // Built once from whatever providers were found; every read call uses this same
            // registry.
            _streamProviderRegistry = new ShapefileStreamProviderRegistry(_shapeStream, _dataStream, _indexStream, false, false, false, _dataEncodingStream, _projectionStream, _spatialIndexStream, _spatialIndexIndexStream);
        }

        /// <summary>
        /// The path argument is not used; the data comes from the streams given to the constructor.
        /// </summary>
        public IEnumerable<IShapefileFeature> ReadShapeFileFeatures(string shapeFilePath)
        {
            _shapeDataReader = new ShapeDataReader(_streamProviderRegistry);


            Envelope envelope = _shapeDataReader.ShapefileBounds;

            return _shapeDataReader.ReadByMBRFilter(envelope, false);
        }

        public void Dispose()
        {
            if (_shapeDataReader != null)
            {
                _shapeDataReader.Dispose();
            }
            _streamProviderRegistry = null;
            _shapeStream = null;
            _dataStream = null;
            _indexStream = null;
            _dataEncodingStream = null;
            _projectionStream = null;
            _spatialIndexStream = null;
            _spatialIndexIndexStream = null;
        }
    }
}
