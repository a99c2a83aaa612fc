using System;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using System.IO;

namespace update_service
{
    class Program
    {
        static string json_file = "package.json";
        static int file_count = 0;

        /// <summary>
        /// Main Entry point for the autoupdate processing.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            Console.Title = "Update Service v1.0";
            Console.WriteLine("update service started");

            //look for the package.json file
            if (File.Exists(json_file))
            {
                //if found then let's load it
                string local_json = "";
                APP_INFO local_info;
                using (StreamReader reader = new StreamReader(json_file))
                {
                    local_json = reader.ReadToEnd();
                }

                //convert to a class
                local_info = JsonConvert.DeserializeObject<APP_INFO>(local_json);
                if (local_info.update)
                {
                    //wrap everything in a try catch block as something might just go strange.
                    //if it does just exit the app as there is nothing we can do that is guaranteed
                    //to not break this progs operation.
                    try
                    {
                        //load the updated package.json file from repo
                        string remote_json = "";
                        APP_INFO remote_info;

                        using (WebClient client = new System.Net.WebClient())
                        {
                            // The tick count makes each request URL different between runs.
                            remote_json = client.DownloadString(string.Format("{0}/{1}?ticks={2}", local_info.repo, json_file, Environment.TickCount));
                        }
                        //convert to a class
                        remote_info = JsonConvert.DeserializeObject<APP_INFO>(remote_json);

                        Console.WriteLine(string.Format("Local Version: {0}", local_info.version));
                        Console.WriteLine(string.Format("Remote Version: {0}", remote_info.version));

                        //versions differ so let's go through the list of files and their byte size, if they differ then update.
                        if (remote_info.CompareTo(local_info) == ResultSet.Different)
                        {
                            if (!Directory.Exists("update_data"))
                                Directory.CreateDirectory("update_data");

                            string[] files = remote_info.files;

                            // The countdown starts from the remote list length. With an empty list
                            // it stays at 0 and completed_download is never called, so Main simply
                            // falls through to its return.
                            file_count = files.Length;

                            int curr_count = 0;
                            foreach (var item in files)
                            {
                                curr_count += 1;

                                string fixed_path = item.Replace('/', Path.DirectorySeparatorChar);

                                //only stage files that resolve to a location inside the staging folder
                                if (!IsInsideFolder("update_data", fixed_path))
                                {
                                    completed_download();
                                    continue;
                                }

                                string url_file = string.Format("{0}/{1}?ticks={2}", local_info.repo, fixed_path, Environment.TickCount);

                                long remote_size = -1;

                                remote_size = GetFileSize(url_file);

                                if (remote_size != -1)
                                {
                                    //check if item exists
                                    long local_size = -1;

                                    if (File.Exists(fixed_path))
                                        local_size = new FileInfo(fixed_path).Length;

                                    // Any path containing "exe" or "json" anywhere, for example
                                    // "json/readme.txt", is always downloaded, even when the sizes
                                    // match.
                                    if (remote_size != local_size || fixed_path.Contains("exe") || fixed_path.Contains("json"))
                                    {
                                        using (WebClient client = new System.Net.WebClient())
                                        {

                                            //creat all directories
                                            if (fixed_path.Contains(Path.DirectorySeparatorChar))
                                            {
                                                // Every segment except the last is a folder. For
                                                // "a/b/c.dll" this creates update_data/a/ and then
                                                // update_data/a/b/.
                                                string[] splits = fixed_path.Split(Path.DirectorySeparatorChar);
                                                string tmp_dir = "";
                                                for (int i = 0; i < splits.Count();i++ )
                                                {
                                                    if (i == splits.Count() - 1)
                                                        break;

                                                    tmp_dir += splits[i] + Path.DirectorySeparatorChar;
                                                    if (!Directory.Exists(Path.Combine("update_data", tmp_dir)))
                                                        Directory.CreateDirectory(Path.Combine("update_data", tmp_dir));
                                                }
                                            }

                                            Console.WriteLine(string.Format("[{0}/{1}]Downloading File: {2}", curr_count, files.Length, fixed_path));
                                            client.DownloadFile(new Uri(url_file), Path.Combine("update_data", fixed_path));

                                            completed_download();
                                        }
                                    }
                                    else //if the file sizes are the same then we only need to copy the file no need to open a http connection to the file
                                    {
                                        string copy_target = Path.Combine("update_data", fixed_path);
                                        Directory.CreateDirectory(Path.GetDirectoryName(copy_target));
                                        File.Copy(item, copy_target, true);

                                        completed_download();
                                    }
                                }
                                else
                                    completed_download();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        close_app();
                    }
                    // Once an update has been attempted, Main returns whether or not the versions
                    // differed.
                    return;
                }
            }
            else
                Console.WriteLine(string.Format("could not find the file: '{0}'", json_file));
        }

        /// <summary>
        /// The exit code is 0 both on success and on failure.
        /// </summary>
        static void close_app()
        {
            Environment.Exit(0);
        }

        private static bool IsInsideFolder(string baseFolder, string relativePath)
        {
            // A separator is appended to the root so that a sibling such as "update_data2" does
            // not pass the prefix test. For example, "../x" resolves outside the root and is
            // rejected.
            string root = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(Path.Combine(baseFolder, relativePath));
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every entry in the file list must reach this exactly once, whether it is downloaded,
        /// copied or skipped. When the count reaches zero the process exits at once, so a missed
        /// call means "done..." is never printed, and an extra call ends the run before the rest of
        /// the list.
        /// </summary>
        static void completed_download()
        {
            file_count -= 1;

            if (file_count == 0)
            {
                Console.WriteLine("done...");
                close_app();
            }
        }

        /// <summary>
        /// This returns the size in bytes of the file that we wish to download from a remote host.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private static long GetFileSize(string url)
        {
            long result = -1;

            System.Net.WebRequest req = System.Net.WebRequest.Create(url);
            req.Method = "HEAD";
            
            // GetResponse throws when the server returns an error status, and that exception
            // reaches the catch in Main.
            using (System.Net.WebResponse resp = req.GetResponse())
            {
                long.TryParse(resp.Headers.Get("Content-Length"), out result);
            }

            return result;
        }
    }

    public enum ResultSet
    {
        Different,
        Same
    }

    public class APP_INFO
    {
        public bool update;
        public string version;
        public string repo;
        public string[] files;

        internal ResultSet CompareTo(APP_INFO _info)
        {
            if (_info.version == this.version)
                return ResultSet.Same;
            else
                return ResultSet.Different;
        }
    }
}
