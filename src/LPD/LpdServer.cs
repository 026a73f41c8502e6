/*
 * Receives print jobs over the line printer daemon protocol and writes each job's control and data
 * files into a spool directory. Start opens a TCP listener and an accept thread, which runs
 * HandleClient on a new thread for each connection. HandleClient reads the receive-job command,
 * then loops over subcommands, answering each header and each payload with a zero byte. Spool file
 * names join a per-job UTC timestamp, the queue, the user and the sent name with '#'. A data file
 * gets a sibling .done marker only after its bytes are flushed, so a reader of the directory can
 * tell finished files from partial ones.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LPD
{
    public sealed class LpdServer : IDisposable
    {
        private readonly string _spoolDir;
        private readonly int _port;
        private readonly string _defaultQueue;
        /// <summary>
        /// Static, so every LpdServer instance shares it and the most recent constructor call
        /// decides its value; the static debug helper goes through it.
        /// </summary>
        private static UPS.UniversalPrintService _upsInstance;

        private TcpListener _listener;
        private Thread _acceptThread;
        /// <summary>
        /// Volatile because AcceptLoop reads it on its own thread while Start and Stop write it
        /// from the caller's thread.
        /// </summary>
        private volatile bool _running;

        /// <summary>
        /// Only this command is served; any other first byte has its line drained and the
        /// connection closed.
        /// </summary>
        private const byte CMD_RECEIVE_PRINT_JOB = 0x02;
        private const byte SUBCMD_RECV_CONTROL_FILE = 0x02;
        private const byte SUBCMD_RECV_DATA_FILE = 0x03;
        /// <summary>
        /// One zero byte acknowledges the command, each file header and each stored file; a failure
        /// to store a file sends 0x01 instead.
        /// </summary>
        private const byte ACK_OK = 0x00;

        /// <summary>
        /// Used both as the copy buffer size and as the FileStream buffer size for data files.
        /// </summary>
        private const int BUFFER_SIZE = 64 * 1024;

        // Sentinel length: when passed to CopyFixed it drains the stream
        // until the peer closes the connection instead of reading a fixed length.
        private const long LPD_READ_UNTIL_CLOSE = 125899906843000L;

        // Marker created next to a data file once it has been fully written and flushed.
        private const string DONE_EXT = ".done";
        
        /// <summary>
        /// Rejects a blank spool directory and falls back to queue "lp" for a blank default queue.
        /// It then creates the directory and deletes its top-level files, so spooled files from an
        /// earlier run are lost; locked files and subdirectories stay.
        /// </summary>
        public LpdServer(string spoolDirectory, int port = 515, string defaultQueue = "lp", UPS.UniversalPrintService upsInstance = null)
        {
            if (string.IsNullOrWhiteSpace(spoolDirectory))
                throw new ArgumentException("Spool directory must be provided.", nameof(spoolDirectory));

            _spoolDir = spoolDirectory;
            _port = port;
            _defaultQueue = string.IsNullOrWhiteSpace(defaultQueue) ? "lp" : defaultQueue;
            _upsInstance = upsInstance;

            Directory.CreateDirectory(_spoolDir);
            
            // Clear the spooler directory on startup
            try
            {
                var files = Directory.GetFiles(_spoolDir);
                foreach (var file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                        // Ignore files that can't be deleted (may be in use)
                    }
                }
                Console.WriteLine("[LPD] Spooler directory cleared: " + _spoolDir);
            }
            catch
            {
                // Ignore errors during cleanup
            }
        }
        /// <summary>
        /// Precondition: a service instance was passed to a constructor, because the call goes
        /// straight through _upsInstance.
        /// </summary>
        private static void debug(string str )
        {
            _upsInstance.debug(str );
        }
        /// <summary>
        /// Returns true at once if already running. With no address it binds to loopback, so only
        /// local clients can connect. Any failure while starting the listener or thread returns
        /// false.
        /// </summary>
        public bool Start(IPAddress bindAddress = null)
        {
            if (_running) return true;
            bindAddress = bindAddress ?? IPAddress.Loopback;

            try
            {
                _listener = new TcpListener(new IPEndPoint(bindAddress, _port));
                _listener.Start();
                // Set before the thread starts, so the while condition in AcceptLoop is true on
                // its first check.
                _running = true;

                // A background thread does not keep the process alive when the service exits.
                _acceptThread = new Thread(AcceptLoop)
                {
                    IsBackground = true,
                    Name = "LpdServer-AcceptLoop"
                };
                _acceptThread.Start();
            }
            catch
            {
                Console.WriteLine("[LPD] Cannot start LPD server - port not available");
                return false;
            }

            Console.WriteLine("[LPD] Listening on port 515");
            return true;
        }

        /// <summary>
        /// Clearing _running first lets AcceptLoop leave its loop when stopping the listener makes
        /// the blocked AcceptTcpClient throw. The join waits at most two seconds, and client
        /// threads already running are not stopped.
        /// </summary>
        public void Stop()
        {
            _running = false;
            try { _listener?.Stop(); } catch { }
            try { _acceptThread?.Join(2000); } catch { }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Each accepted connection gets its own background thread, so a slow client does not hold
        /// up the others. A SocketException while still running is treated as passing, and the loop
        /// keeps accepting.
        /// </summary>
        private void AcceptLoop()
        {
            while (_running)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    var t = new Thread(() => HandleClient(client))
                    {
                        IsBackground = true
                    };
                    t.Start();
                }
                catch (SocketException)
                {
                    // Listener stopped
                    if (!_running) break;
                }
                catch
                {
                    // swallow listener errors
                }
            }
        }

        /// <summary>
        /// Serves one job per connection. After the command byte and the queue line, it reads
        /// subcommands until the peer closes, a header is bad, a file fails, or both a control and
        /// a data file have arrived. The using blocks dispose the client and stream on every path,
        /// and other exceptions are swallowed.
        /// </summary>
        private void HandleClient(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                // Guard against hung clients.
                stream.ReadTimeout = 300000;
                // 300000 ms is five minutes; a read or write that stalls longer throws, and the
                // outer catch ends the connection.
                stream.WriteTimeout = 300000;

                try
                {
                    int cmd = stream.ReadByte();
                    if (cmd < 0) return;

                    if (cmd != CMD_RECEIVE_PRINT_JOB)
                    {
                        // Unsupported command; drain the rest of the line.
                        ReadLine(stream, Encoding.ASCII);
                        return;
                    }

                    // ReadLine strips only '\n', so a line that is just "\r" counts as whitespace
                    // and gets the default queue.
                    string queue = ReadLine(stream, Encoding.ASCII);
                    if (string.IsNullOrWhiteSpace(queue))
                    {
                        queue = _defaultQueue;
                    }

                    // Accept job.
                    stream.WriteByte(ACK_OK);

                    string controlPath = null;
                    string dataPath = null;

                    // Set once for the connection so the control and data names share a prefix and
                    // sort together.
                    string jobTs = null;
                    // Filled from the control file; a data file that arrives first is named with
                    // "unknown" and renamed after the loop.
                    string username= null;
                    while (true)
                    {
                        int sub = stream.ReadByte();
                        if (sub < 0) break;

                        if (sub != SUBCMD_RECV_CONTROL_FILE && sub != SUBCMD_RECV_DATA_FILE)
                        {
                            // Unknown subcommand; consume the rest of the line.
                            ReadLine(stream, Encoding.ASCII);
                            continue;
                        }

                        // The header is "<length> <name>", for example "1234 dfA001host" gives
                        // declaredLength 1234 and name "dfA001host".
                        string header = ReadLine(stream, Encoding.ASCII);
                        if (string.IsNullOrEmpty(header)) break;

                        int sp = header.IndexOf(' ');
                        // A missing space or a leading space ends the job without a negative
                        // acknowledgement.
                        if (sp <= 0) break;

                        string lenToken = header.Substring(0, sp).Trim();
                        string name = header.Substring(sp + 1).Trim();

                        long declaredLength;
                        // A non-numeric or negative length also ends the job silently, before the
                        // header is acknowledged.
                        if (!long.TryParse(lenToken, out declaredLength) || declaredLength < 0)
                        {
                            break;
                        }

                        // Acknowledge the file header
                        stream.WriteByte(ACK_OK);
                        
                        // All files of one job share the timestamp of the first file
                        if (jobTs==null)
                        {
                            // Fields run from year down to milliseconds, so the names sort
                            // lexically in time order.
                            jobTs = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
                        }
                        // Caps the queue at 40 characters and the sent name at 80 after replacing
                        // unsafe characters.
                        string sanitizedQueue = Sanitize(queue, 40);
                        string sanitizedName = Sanitize(name, 80);

                        if (sub == SUBCMD_RECV_CONTROL_FILE)
                        {
                            try
                            {
                                // Read control file content
                                byte[] controlContent;
                                // The control file is buffered in memory because the user name
                                // must be parsed from it before its spool name can be built.
                                using (var memStream = new MemoryStream())
                                {
                                    CopyFixed(stream, memStream, declaredLength);
                                    memStream.Flush();
                                    controlContent = memStream.ToArray();
                                }
                                // Consume trailing zero-ack byte that follows the file payload
                                stream.ReadByte();

                                // Parse control file for username (P command)
                                username = ExtractUsernameFromControl(Encoding.ASCII.GetString(controlContent));
                                string user = string.IsNullOrEmpty(username) ? "unknown" : username;
                                // For example queue "lp", user "user1" and name "cfA001host" give
                                // "<timestamp>#lp#user1#CTRL#cfA001host".
                                string spoolFileName = jobTs + "#" + sanitizedQueue + "#" + Sanitize(user, 40) + "#CTRL#" + sanitizedName;
                                string spoolPath = Path.Combine(_spoolDir, spoolFileName);
                                EnsureParent(spoolPath);

                                // Save control file with the #CTRL# marker in its name
                                using (var fs = new FileStream(spoolPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                                {
                                    fs.Write(controlContent, 0, controlContent.Length);
                                    fs.Flush(true);
                                }
                                
                                controlPath = spoolPath;

                                // Acknowledge file received
                                stream.WriteByte(ACK_OK);
                                
                                Console.WriteLine($"[LPD] CON file received: {spoolFileName}");
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[LPD] Error saving control file: {ex}");
                                // After sending the error byte the loop ends and no more files of
                                // this job are read.
                                stream.WriteByte(0x01);
                                break;
                            }
                        }
                        else
                        {
                            // Data file, saved with the #DATA# marker in its name
                            string user = string.IsNullOrEmpty(username) ? "unknown" : username;
                            string spoolFileName = jobTs + "#" + sanitizedQueue + "#" + Sanitize(user, 40) + "#DATA#" + sanitizedName;
                            string spoolPath = Path.Combine(_spoolDir, spoolFileName);
                            EnsureParent(spoolPath);

                            try
                            {
                                // Use WriteThrough so data hits disk before we also create the done marker.
                                using (var fs = new FileStream(
                                    spoolPath,
                                    FileMode.Create,
                                    FileAccess.Write,
                                    FileShare.Read,
                                    BUFFER_SIZE,
                                    FileOptions.WriteThrough))
                                {
                                    CopyFixed(stream, fs, declaredLength);
                                    fs.Flush(true);
                                }
                                // Consume trailing zero-ack byte that follows a fixed-length payload
                                if (declaredLength != LPD_READ_UNTIL_CLOSE) stream.ReadByte();

                                // Write the done marker only after the data file is fully copied and flushed.
                                CreateDoneMarker(spoolPath);

                                // Recorded only after the marker step, so a failed copy leaves
                                // dataPath unset.
                                dataPath = spoolPath;

                                // Acknowledge file received.
                                stream.WriteByte(ACK_OK);
                                
                                Console.WriteLine($"[LPD] DAT file received: {spoolFileName}");
                            }
                            catch
                            {
                                // Don't leave a potentially-partial file without ensuring the done marker isn't created by us.
                                RemoveDoneMarker(spoolPath);

                                try { if (File.Exists(spoolPath)) File.Delete(spoolPath); } catch { }
                                stream.WriteByte(0x01);
                                Console.WriteLine($"[LPD] Error saving dat file");
                                break;
                            }
                        }

                        // The job is complete once one file of each kind has been stored; any
                        // later subcommands on this connection are not read.
                        if (controlPath != null && dataPath != null)
                        {
                            break; // Both files received
                        }
                    }

                    // Optionally retrofit username into filename when known.
                    if (dataPath != null && !string.IsNullOrEmpty(username))
                    {
                        TryRetrofitUsername(dataPath, username, out _);
                    }
                }
                catch
                {
                    // Ignore client-level errors.
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time so that no payload bytes after the '\n' are consumed. It
        /// returns the bytes before '\n', or an empty string if the stream ends at once.
        /// </summary>
        private static string ReadLine(NetworkStream stream, Encoding enc)
        {
            using (var ms = new MemoryStream())
            {
                while (true)
                {
                        int b = stream.ReadByte();
                        if (b < 0 || b == '\n') break;
                        ms.WriteByte((byte)b);
                }
                return enc.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Copies exactly bytesToCopy bytes and throws EndOfStreamException if the stream ends
        /// first; with the sentinel length it copies until the stream ends. Zero copies nothing.
        /// For a FileStream output it flushes every 256 KiB, to disk in the until-close branch and
        /// only to the OS in the fixed branch, then flushes to disk at the end.
        /// </summary>
        private static void CopyFixed(Stream input, Stream output, long bytesToCopy)
        {
            var buffer = new byte[BUFFER_SIZE];
            int unflushed = 0;

            // Best-effort: force data to disk periodically (not just OS cache).
            var fs = output as FileStream;

            if (bytesToCopy == LPD_READ_UNTIL_CLOSE)
            {
                // Read until the peer closes the connection.
                while (true)
                {
                    int read = input.Read(buffer, 0, buffer.Length);
                    if (read <= 0) break;

                    output.Write(buffer, 0, read);
                    unflushed += read;

                    if (fs != null && unflushed >= 256 * 1024)
                    {
                        fs.Flush(true);
                        unflushed = 0;
                    }
                }

                if (fs != null) fs.Flush(true);
                return;
            }

            long remaining = bytesToCopy;
            while (remaining > 0)
            {
                // The minimum is at most 65536, so the int cast cannot overflow. For example, a
                // remaining 100000 reads 65536 and then 34464.
                int toRead = (int)Math.Min(buffer.Length, remaining);
                int read = input.Read(buffer, 0, toRead);
                if (read <= 0) throw new EndOfStreamException("Unexpected end of stream while reading LPD payload.");

                output.Write(buffer, 0, read);
                remaining -= read;
                unflushed += read;

                if (fs != null && unflushed >= 256 * 1024)
                {
                    fs.Flush(false);
                    unflushed = 0;
                }
            }

            if (fs != null) fs.Flush(true);
        }

        /// <summary>
        /// Returns the text after the first line starting with 'P' or 'p' whose rest is not blank,
        /// for example "Puser1" gives "user1". A bare "P" or "P" followed by spaces is skipped, and
        /// no such line returns null.
        /// </summary>
        private static string ExtractUsernameFromControl(string controlFileContent)
        {
            if (string.IsNullOrEmpty(controlFileContent))
                return null;

            using (var reader = new StringReader(controlFileContent))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length > 1 && (line[0] == 'P' || line[0] == 'p'))
                    {
                        string value = line.Substring(1).Trim();
                        if (!string.IsNullOrEmpty(value))
                            return value;
                    }
                }
            }

            return null;
        }

        
        /// <summary>
        /// Writes "ok" to the path plus ".done" and flushes it to disk. A failure is swallowed, so
        /// the job is still acknowledged as received.
        /// </summary>
        private static void CreateDoneMarker(string dataPath)
        {
            try
            {
                using (var fs = new FileStream(dataPath + DONE_EXT, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    var payload = Encoding.ASCII.GetBytes("ok");
                    fs.Write(payload, 0, payload.Length);
                    fs.Flush(true);
                }
            }
            catch
            {
                // If marker can't be created, the consumer will time out or skip.
            }
        }

        /// <summary>
        /// Errors are swallowed, so callers in catch blocks and in the rename path cannot fail
        /// here.
        /// </summary>
        private static void RemoveDoneMarker(string dataPath)
        {
            try
            {
                string marker = dataPath + DONE_EXT;
                if (File.Exists(marker)) File.Delete(marker);
            }
            catch { }
        }

        /// <summary>
        /// Keeps ASCII letters, digits, '-', '_' and '.', turns every other character into '_',
        /// then truncates to maxLen; null or empty gives "x". For example "a/b #c" becomes
        /// "a_b__c". Because '#' and path separators are replaced, the result cannot add fields to
        /// the '#'-joined name or name another directory.
        /// </summary>
        private static string Sanitize(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s)) return "x";

            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if ((ch >= 'a' && ch <= 'z') ||
                    (ch >= 'A' && ch <= 'Z') ||
                    (ch >= '0' && ch <= '9') ||
                    ch == '-' || ch == '_' || ch == '.')
                {
                    sb.Append(ch);
                }
                else
                {
                    sb.Append('_');
                }
            }

            var r = sb.ToString();
            if (r.Length > maxLen) r = r.Substring(0, maxLen);
            if (string.IsNullOrEmpty(r)) r = "x";
            return r;
        }

        /// <summary>
        /// Creates the directory holding path if it is missing; CreateDirectory does nothing when
        /// it already exists.
        /// </summary>
        private static void EnsureParent(string path)
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Replaces "#unknown#DATA#" with the sanitized user, for example
        /// "ts#lp#unknown#DATA#dfA001" with "user1" becomes "ts#lp#user1#DATA#dfA001". The old
        /// marker is removed before the move and a new one is written after it, so no marker ever
        /// sits beside a missing data file. Returns false if the name has no placeholder, the
        /// target exists or any step throws.
        /// </summary>
        private static bool TryRetrofitUsername(string dataPath, string username, out string newPath)
        {
            newPath = null;
            try
            {
                string dir = Path.GetDirectoryName(dataPath);
                string file = Path.GetFileName(dataPath);

                string safeUser = Sanitize(username, 40);

                // Our naming: timestamp#queue#username#DATA#originalName
                string newFile = file.Replace("#unknown#DATA#", "#" + safeUser + "#DATA#");
                if (!string.Equals(newFile, file, StringComparison.Ordinal))
                {
                    string target = Path.Combine(dir, newFile);
                    if (!File.Exists(target))
                    {
                        RemoveDoneMarker(dataPath);
                        File.Move(dataPath, target);
                        CreateDoneMarker(target);
                        newPath = target;
                        return true;
                    }
                }
            }
            catch
            {
                // Non-critical
            }

            return false;
        }
    }
}
