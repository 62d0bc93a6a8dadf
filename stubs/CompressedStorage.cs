// Stand-in for the DORVODOR framework's CompressedStorage part, which is not in this repository:
// a zip archive whose entries are the stored resources.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DORVODOR.NetExceptions;

namespace DORVODOR.CompressedStorage
{
    public class CompressedStorage
    {
        private readonly string _filename;
        private ZipArchive _cached = null;

        public CompressedStorage(string filename)
        {
            _filename = filename;
        }

        // While the scope is open, saves go into one open archive, written to the file when it is disposed.
        public IDisposable Cache
        {
            get
            {
                _cached = ZipFile.Open(_filename, ZipArchiveMode.Update);
                return new CacheScope(this);
            }
        }

        public void SaveResource(string name, Stream resource)
        {
            if (_cached != null)
            {
                AddEntry(_cached, name, resource);
                return;
            }
            using (ZipArchive archive = ZipFile.Open(_filename, ZipArchiveMode.Update))
            {
                AddEntry(archive, name, resource);
            }
        }

        public string[] StoredResources()
        {
            using (ZipArchive archive = ZipFile.OpenRead(_filename))
            {
                return archive.Entries.Select(e => e.FullName).ToArray();
            }
        }

        public Stream GetResourse(string name)
        {
            using (ZipArchive archive = ZipFile.OpenRead(_filename))
            using (Stream entry = archive.GetEntry(name).Open())
            {
                MemoryStream copy = new MemoryStream();
                entry.CopyTo(copy);
                copy.Position = 0;
                return copy;
            }
        }

        private static void AddEntry(ZipArchive archive, string name, Stream resource)
        {
            if (archive.GetEntry(name) != null)
            {
                throw new DORVODORCompressedStorageDuplicateResourceNameException();
            }
            using (Stream entry = archive.CreateEntry(name).Open())
            {
                resource.CopyTo(entry);
            }
        }

        private class CacheScope : IDisposable
        {
            private readonly CompressedStorage _storage;

            public CacheScope(CompressedStorage storage)
            {
                _storage = storage;
            }

            public void Dispose()
            {
                _storage._cached.Dispose();
                _storage._cached = null;
            }
        }
    }
}
