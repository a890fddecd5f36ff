/*
 * Downloads files over HTTP through one lazily created shared instance. Object paths are appended
 * to a base URL read from the RemoteDomain app setting, after a leading backslash is dropped and
 * the remaining backslashes become slashes. GetFileContent and GetFileBytes make a single short
 * attempt and only log failures. DownloadFile retries and reports through callbacks, and
 * DownloadMultipleFiles runs it over a list in order. The _downLoadFailed flag, cleared by Start,
 * lets one failure stop the rest of a batch, including a download already under way.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace CalriZo.GalsaTra.Updater
{
    public class OssUtil
    {
        private static OssUtil _instance;

        private string _url = "http://updates.example/";
            
        /// <summary>
        /// Set when any file of a batch fails, and checked before each attempt and after each read
        /// in DownloadFile. Start clears it, so Start must run before a new batch.
        /// </summary>
        private bool _downLoadFailed = false;

        /// <summary>
        /// Raises ServicePointManager's process-wide connection limit to 50 and replaces _url with
        /// the RemoteDomain setting.
        /// </summary>
        private OssUtil() {
            ServicePointManager.DefaultConnectionLimit = 50;
            _url =ConfigurationSettings.AppSettings["RemoteDomain"];
        }

        public static OssUtil Instance => _instance ?? (_instance = new OssUtil());

        public void Start() {
            _downLoadFailed = false;
        }

        #region Http

        /// <summary>
        /// Returns the whole body decoded with encoding, or an empty string on any failure, using a
        /// 3-second timeout without keep-alive. Example: \builds\win\Version.data becomes
        /// builds/win/Version.data appended to the base URL.
        /// </summary>
        public string GetFileContent(string remoteObjectPath, Encoding encoding) {
            if (remoteObjectPath.StartsWith("\\")) remoteObjectPath = remoteObjectPath.Remove(0, 1);
            remoteObjectPath = remoteObjectPath.Replace("\\", "/");
            var url = _url + remoteObjectPath;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 3000;
            request.KeepAlive = false;
            string jsonStr;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (StreamReader sr = new StreamReader(response.GetResponseStream(), encoding))
                    {
                        jsonStr = sr.ReadToEnd();
                    }
                }
                return jsonStr;
            }
            catch (WebException error)
            {
                Debug.LogError("Failed with error info: " + error.Message);
                return string.Empty;
            }
            catch (IOException error)
            {
                Debug.LogError("Failed with error info: " + error.Message);
                return string.Empty;
            }
            catch (Exception error)
            {
                Debug.LogError("Failed with error info: " + error.Message);
                return string.Empty;

            }
            finally
            {
                request?.Abort();
            }
        }
        /// <summary>
        /// Streams the response into localFilePath, creating its folder and replacing any existing
        /// file. Errors are only logged, and nothing tells the caller whether the download
        /// succeeded.
        /// </summary>
        public void GetFileBytes(string remoteObjectPath, string localFilePath)
        {
            if (remoteObjectPath.StartsWith("\\")) remoteObjectPath = remoteObjectPath.Remove(0, 1);
            remoteObjectPath = remoteObjectPath.Replace("\\", "/");
            var url = _url + remoteObjectPath;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = 3000;
            request.KeepAlive = false;
            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    using (var reader =response.GetResponseStream())
                    {
                        var dir = Path.GetDirectoryName(localFilePath);
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        using (var writer= File.Open(localFilePath, FileMode.Create))
                        {
                            var bufferSize = 4096;
                            byte[] data = new byte[bufferSize];
                            do
                            {
                                bufferSize = reader.Read(data, 0, bufferSize);
                                writer.Write(data, 0, bufferSize);
                            } while (bufferSize != 0);
                        }
                    }
                }
            }
            catch (WebException error)
            {
                Debug.LogError("Failed with error info: " + error.Message);
            }
            catch (IOException error)
            {
                Debug.LogError("Failed with error info: " + error.Message);
            }
            catch (Exception error)
            {
                Debug.LogError("Failed with error info: " + error.Message);

            }
            finally
            {
                request?.Abort();
            }
        }

        /// <summary>
        /// Fetches one object with a 10-second timeout. WebException and IOException each allow
        /// three retries, counted separately, so up to four attempts of each kind; any other
        /// exception fails at once. onFailed gets the message. An empty response logs an error and
        /// returns without calling any callback.
        /// </summary>
        public void DownloadFile(string remoteObjectPath, string localFilePath, Action<long> onProgress = null, Action<long> onComplete = null, Action<string> onFailed = null)
        {
            if (remoteObjectPath.StartsWith("\\"))
                remoteObjectPath = remoteObjectPath.Remove(0, 1);
            remoteObjectPath = remoteObjectPath.Replace("\\", "/");
            localFilePath = localFilePath.Replace('/', Path.DirectorySeparatorChar);
            var url = _url + remoteObjectPath;
            int tryTimes = 0;
            int exceptionTimes = 0;
            while (true)
            {
                if (_downLoadFailed) 
                    return;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.KeepAlive = false;
                request.Method = "GET";
                request.Timeout = 10000;

                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        if (response.ContentLength == 0)
                        {
                            Debug.LogError(url + "长度为0");
                            return;
                        }
                        if (response.StatusCode != HttpStatusCode.OK)
                            continue;


                        using (var reader = response.GetResponseStream())
                        {
                            var dir = Path.GetDirectoryName(localFilePath);
                            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                            using (var writer = File.Open(localFilePath, FileMode.Create))
                            {
                                var bufferSize = 4096;
                                byte[] data = new byte[bufferSize];
                                int totalBytes = 0;
                                int counter = 0;
                                do
                                {
                                    bufferSize = reader.Read(data, 0, bufferSize);
                                    // Checked after every read, so a failure elsewhere in the
                                    // batch abandons this file partway through.
                                    if (_downLoadFailed)
                                        return;
                                    totalBytes += bufferSize;
                                    // Progress is the running total for this file, reported every
                                    // 100 reads; reads take at most 4096 bytes, so reports come at
                                    // most 409,600 bytes apart.
                                    if (++counter % 100 == 0)
                                        onProgress?.Invoke(totalBytes);
                                    writer.Write(data, 0, bufferSize);
                                } while (bufferSize != 0);
                                // Receives this file's total byte count once the stream ends.
                                onComplete?.Invoke(totalBytes);
                            }
                        }
                    }
                    return;
                }
                catch (WebException error)
                {
                    if (++tryTimes > 3)
                    {
                        onFailed?.Invoke(string.Format("Failed with error info: WebException {0}", error.Message));
                        return;
                    }
                    continue;
                }
                catch (IOException error)
                {
                    if (++exceptionTimes > 3)
                    {
                        onFailed?.Invoke(string.Format("Failed with error info: IOException {0}", error.Message));
                        return;
                    }
                    continue;

                }
                catch (Exception error)
                {
                    // Other exceptions are not retried; the loop ends at the return after finally.
                    onFailed?.Invoke(string.Format("Failed with error info: Exception {0}", error.Message));
                }
                finally
                {
                    request?.Abort();
                }
                return;
            }
        }

        /// <summary>
        /// Downloads the pairs one at a time, in order. The callbacks run synchronously inside
        /// DownloadFile, so i still indexes the current file when they read it, and
        /// needUpdateFiles[i] is passed on unchanged. The first failure sets the flag, reports the
        /// remote path and stops the loop. onComplete fires only if the flag is still clear at the
        /// end.
        /// </summary>
        public void DownloadMultipleFiles(IList<string> remoteFilePathes, IList<string> localFilePathes, IList<string> needUpdateFiles, Action<long> onProgress = null, Action onComplete = null, Action<string> onSingleFileComplete = null, Action<string> onFailed = null) {
            if (remoteFilePathes.Count!=localFilePathes.Count) {
                if (onFailed != null) {
                    onFailed("Pathes count not match!");
                    return;
                }
            }

            for (int i = 0; i < remoteFilePathes.Count; i++) {
                if (_downLoadFailed) return;
                DownloadFile(remoteFilePathes[i], localFilePathes[i],bytes => {
                    onProgress?.Invoke(bytes);
                }, bytes => {
                    onSingleFileComplete?.Invoke(needUpdateFiles[i]);
                }, e => {
                    _downLoadFailed = true;
                    onFailed?.Invoke(string.Format("Error occured while download: {0}, error msg: {1}",remoteFilePathes[i],e));
                });
            }
            if (_downLoadFailed) return;
            onComplete?.Invoke();
        }
        #endregion
    }
}
