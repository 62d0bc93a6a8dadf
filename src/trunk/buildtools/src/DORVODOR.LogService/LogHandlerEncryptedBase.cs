/*
 * Stores log entries encrypted in a compressed storage file, saving the text of each call as one
 * resource keyed by a decimal number one above the highest existing key. Subclasses supply
 * EncryptMessage and the file name. The base opens the file, trims it to the newest 1000 entries
 * once it holds more than 500000, and on an open failure renames the file aside and retries, up to
 * three attempts in all. A static lock serialises storage access across all instances.
 */
using System;
using System.IO;
using System.Text;
using NetExceptions = DORVODOR.NetExceptions;
using CompressedStorage = DORVODOR.CompressedStorage;
using Utility;

namespace DORVODOR.LogService
{
    internal class LogHandlerEncryptedBase: ILogHandler
    {
        /// <summary>
        /// Leaves _ready false, so HandleMessage on such an instance throws
        /// InvalidOperationException.
        /// </summary>
        public LogHandlerEncryptedBase()
        {
            _ready = false;
        }
        /// <summary>
        /// Environment variables in the directory are expanded. Each failed attempt writes to the
        /// event log, renames any existing file to a _Corrupt name and tries again with a fresh
        /// file. The third failure rethrows.
        /// </summary>
        public LogHandlerEncryptedBase(string storage_directory, string storage_filename)
        {
            bool created = false;
            int tries = 3;
            while (!created && tries > 0)
            {
                tries--;
                _ready = true;
                _filename = System.IO.Path.Combine(System.Environment.ExpandEnvironmentVariables(storage_directory), storage_filename);
                try
                {
                    _storage = new CompressedStorage.CompressedStorage(_filename);
                    if (File.Exists(_filename))
                    {
                        // Cleanup runs only when the file already exists, and it is passed the
                        // highest stored key.
                        PerformOldEntryCleanup(GetMaxResourceId());
                    }
		            created = true;
                }
                catch (System.Exception e)
                {
                    EventLogger ev = new EventLogger();
                    ev.LogEvent(String.Format("Failed to open log.  Exception: {0}", e.Message), "Logger", LogType.Error);
                    RenameCorruptFile(_filename);
                    if (tries < 1)
                    {
                        throw;
                    }
                }    
            }
        }

        /// <summary>
        /// Every line of the entry becomes one tab-separated row (entry, category, level, type,
        /// short date, time) ending in "\r\n". The whole block is encrypted once and saved as a
        /// single resource.
        /// </summary>
        public void
        HandleMessage( string logEntry, string category, LogLevel logLevel, LogType logType, DateTime dateTimeStamp )
        {
	        char[] seperators = { '\n' };
            string[] usingLogEntry = logEntry.Split(seperators);
	        StringBuilder dbWriter = new StringBuilder();

            if(!_ready) 
            {
                throw new InvalidOperationException("Class must be given parameters at construction to use as log handler");
            }

            // This uses the same padding as the console handler: 14:30:05 and 7 ms gives
            // "14:30:05:07".
            String dateTime = String.Format( "{0}:{4}{1}:{5}{2}:{6}{3}", dateTimeStamp.Hour, dateTimeStamp.Minute, dateTimeStamp.Second,  dateTimeStamp.Millisecond,
												dateTimeStamp.Minute < 10 ? "0":"", dateTimeStamp.Second < 10 ? "0":"", dateTimeStamp.Millisecond < 10 ? "0":"");
            foreach( string logEntryTemp in usingLogEntry )
	            dbWriter.Append( String.Format( "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\r\n", logEntryTemp.Trim('\r').Replace( "\t", "    "), category, logLevel, logType, dateTimeStamp.ToShortDateString(), dateTime ) );

	        byte[] encrypted = EncryptMessage( dbWriter.ToString() );

	        
            // The key is the highest existing key plus one. If a duplicate-name error makes
            // SaveStreamToLog return false, the next number is tried. For example, stored keys 0
            // to 41 give "42" first; with no file the maximum is -1, so the first key is "0".
            int max = GetMaxResourceId();
            bool saved = false;
            while (!saved)
            {
                max++;
                saved = SaveStreamToLog(max.ToString(), encrypted);
            }
        }

        protected virtual byte[] EncryptMessage( string output )
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Static, so one lock covers every instance of both subclasses.
        /// </summary>
        static private readonly object _storage_mutex = new Object();
        /// <summary>
        /// Inserts "_Corrupt" and the first unused four-digit counter from 0000 to 9999 before the
        /// text after the last dot, so "log.dump" becomes "log_Corrupt0000.dump". It returns null
        /// when the file is missing or no name is free. If the move fails, the error is logged but
        /// the chosen name is still returned.
        /// </summary>
        private string RenameCorruptFile(string filename)
        {
            if (System.IO.File.Exists(filename))
            {
                string corrupt_name = null;
                int extpos = filename.LastIndexOf('.');
                string filename_wo_ext;
                string filename_ext;
                if (extpos > 0)
                {
                    filename_wo_ext = filename.Substring(0,extpos);
                    filename_ext = filename.Substring(extpos);
                }
                else
                {
                    filename_wo_ext = filename;
                    filename_ext = String.Empty;
                }
                bool found = false;
                for (int i = 0; !found && i < 10000; i++)
                {
                    corrupt_name = string.Format("{0}_Corrupt{1:0000}{2}",filename_wo_ext,i,filename_ext);
                    found = !File.Exists(corrupt_name);
                }
                if (found)
                {
                    try
                    {
                        System.IO.File.Move(filename, corrupt_name);
                    }
                    catch (System.Exception e)
                    {
                        EventLogger ev = new EventLogger();
                        ev.LogEvent(String.Format("Failed to rename \"{1}\" to \"{2}\".  Exception: {0}",
                                                    e.Message,
                                                    filename,
                                                    corrupt_name
                                                    ),
                                                "Logger",
                                                LogType.Error
                                                );
                    }
                    return corrupt_name;
                }
                else
                {
                    EventLogger ev = new EventLogger();
                    ev.LogEvent("Failed to find available name to rename log file.", "Logger", LogType.Error);
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false only on a duplicate resource name; any other exception passes to the
        /// caller. The Cache object is disposed after each save, and the stream is disposed in
        /// every case.
        /// </summary>
        private bool SaveStreamToLog(string id, byte[] encrypted)
        {
            MemoryStream encrypted_stream = new MemoryStream(encrypted);
            bool saved;
            try
            {
                lock (_storage_mutex)
                {
                    using (_storage.Cache)
                    {
                        _storage.SaveResource(id, encrypted_stream);
                    }
                }
                saved = true;
            }
            catch (NetExceptions.DORVODORCompressedStorageDuplicateResourceNameException)
            {
                saved = false;
            }
            finally
            {
                encrypted_stream.Dispose();
            }
            return saved;
        }

        /// <summary>
        /// Returns -1 when the file does not exist. Every stored key must parse as an Int32, or
        /// Convert.ToInt32 throws.
        /// </summary>
        private int GetMaxResourceId()
        {
            int max = -1;
            if (!File.Exists(_filename))
            {
                return -1;
            }
            string[] key_list;
            lock (_storage_mutex)
            {
                key_list = _storage.StoredResources();
            }

            // lame way to find the max
            foreach (string key in key_list)
            {
                int key_value;
                key_value = Convert.ToInt32(key);
                if (key_value > max)
                {
                    max = key_value;
                }
            }
            return max;
        }

        /// <summary>
        /// Above 500000 resources, it reads keys lastResourceId down to lastResourceId-999 into the
        /// array with the oldest first, deletes the file and saves them again as keys 0 to 999. For
        /// example, a maximum of 500100 keeps keys 499101 to 500100, renumbered to 0 to 999. Each
        /// of those 1000 keys must exist.
        /// </summary>
        private void PerformOldEntryCleanup(int lastResourceId)
        {
            // someday this is going to be the one to crash, but for now, let's do the sanity check.
            lock (_storage_mutex)
            {
                if (_storage.StoredResources().Length > 500000/*the message limit*/)
                {
                    byte[][] data_to_retain = new byte[1000][];
                    int retain_index = 999;

                    // just keep the last 1k entries
                    for (int k = lastResourceId; k > lastResourceId - 1000; k--)
                    {
                        Stream s = _storage.GetResourse(k.ToString());
                        byte [] buf = new byte[s.Length];
                        s.Read(buf, 0, (int)s.Length);
                        s.Dispose();
                        data_to_retain[retain_index] = buf;  
                        retain_index--;
                    }

                    // delete the file, so we can wipe everything and start again.
                    File.Delete(_filename);

                    // fill what we are going to retain
                    using (_storage.Cache)
                    {
                        for (lastResourceId = 0; lastResourceId < 1000; lastResourceId++)
                        {
                            MemoryStream s = new MemoryStream(data_to_retain[lastResourceId]);
                            _storage.SaveResource(lastResourceId.ToString(), s);
                            s.Dispose();
                        }
                    }
                }
            }
        }
        #region private members
        private bool _ready;
        private string _filename;
        private CompressedStorage.CompressedStorage _storage = null;
        #endregion
    }
}
