/*
 * Runs the built update_service.exe under mono against a local HttpListener that serves a
 * temporary repo folder, and checks its exit code, console output and the files it stages. Each
 * test writes package.json into the work folder and, if needed, into the repo folder through
 * WritePackage. It then calls Run and checks the result against the requests list that Serve
 * fills. The constructor starts serving before any test runs, and Dispose closes the listener and
 * deletes both folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace update_service.Tests
{
    /// <summary>
    /// Runs the built update_service.exe under mono in a temp working folder, with a temp folder served over HTTP as its repo.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        readonly string work_dir = Directory.CreateTempSubdirectory("work").FullName;
        readonly string repo_dir = Directory.CreateTempSubdirectory("repo").FullName;
        /// <summary>
        /// Serve appends to this list from listener callbacks while test code reads it, so writes
        /// go through a lock on the list itself.
        /// </summary>
        readonly List<string> requests = new List<string>();
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Set once in the constructor and written into every package.json as its repo field, so
        /// the program sends its requests to this listener.
        /// </summary>
        readonly string repo_url;

        public ProgramTests()
        {
            // Binding to port 0 makes the OS pick a free loopback port. The probe is stopped right
            // away so that HttpListener can take the same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            repo_url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener.Prefixes.Add(repo_url + "/");
            listener.Start();
            // Not awaited: the accept loop keeps running in the background for the whole test.
            Serve();
        }

        public void Dispose()
        {
            listener.Close();
            Directory.Delete(work_dir, true);
            Directory.Delete(repo_dir, true);
        }

        /// <summary>
        /// GET returns the file, HEAD only its Content-Length, a missing file 404.
        /// </summary>
        async void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // After Close or Stop the pending accept throws, and that ends the loop.
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }

                lock (requests)
                    requests.Add(ctx.Request.HttpMethod + " " + ctx.Request.Url.PathAndQuery);

                // AbsolutePath drops the query string, so a request for /package.json?ticks=123
                // still maps to repo_dir/package.json.
                string path = Path.Combine(repo_dir, ctx.Request.Url.AbsolutePath.TrimStart('/'));
                if (!File.Exists(path))
                    ctx.Response.StatusCode = 404;
                else
                {
                    byte[] data = File.ReadAllBytes(path);
                    // HEAD gets the same Content-Length as GET but no body, so the program can
                    // learn a file's size without downloading it.
                    ctx.Response.ContentLength64 = data.Length;
                    if (ctx.Request.HttpMethod == "GET")
                        ctx.Response.OutputStream.Write(data);
                }
                ctx.Response.Close();
            }
        }

        void WritePackage(string dir, bool update, string version, params string[] files)
        {
            // The anonymous object's property names (update, version, repo, files) become the JSON
            // keys that the program reads.
            File.WriteAllText(Path.Combine(dir, "package.json"), JsonSerializer.Serialize(new { update, version, repo = repo_url, files }));
        }

        (int code, string output) Run()
        {
            // bin/<Configuration>/net10.0 of the tests, beside bin/<Configuration>/net48 of the program
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // Four levels up from the tests' output folder, then into the program's build folder
            // for the same configuration.
            string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin", configuration, "net48/update_service.exe"));

            var start = new ProcessStartInfo("mono", exe) { WorkingDirectory = work_dir, RedirectStandardOutput = true };
            using (var process = Process.Start(start))
            {
                // Standard output is read to the end before waiting, so a full output pipe cannot
                // block the child process while this waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void Start_without_package_json_says_so()
        {
            var (code, output) = Run();

            Assert.Equal(0, code);
            Assert.Contains("update service started", output);
            Assert.Contains("could not find the file: 'package.json'", output);
        }

        [Fact]
        public void Update_check_with_equal_versions_prints_both_and_stages_nothing()
        {
            WritePackage(work_dir, true, "1.0", "a.txt");
            WritePackage(repo_dir, true, "1.0", "a.txt");
            File.WriteAllText(Path.Combine(repo_dir, "a.txt"), "new");

            var (code, output) = Run();

            Assert.Equal(0, code);
            Assert.Contains("Local Version: 1.0", output);
            Assert.Contains("Remote Version: 1.0", output);
            // A single request: the version check asks only for package.json, with a ticks query,
            // and makes no HEAD or file requests.
            Assert.StartsWith("GET /package.json?ticks=", Assert.Single(requests));
            Assert.False(Directory.Exists(Path.Combine(work_dir, "update_data")));
        }

        [Fact]
        public void Update_false_never_asks_the_repo()
        {
            WritePackage(work_dir, false, "1.0");
            WritePackage(repo_dir, true, "2.0");

            var (code, output) = Run();

            Assert.Equal(0, code);
            Assert.DoesNotContain("Version", output);
            Assert.Empty(requests);
        }

        [Fact]
        public void Unreachable_repo_ends_quietly()
        {
            WritePackage(work_dir, true, "1.0");
            // With the listener stopped, the program's request fails, and it should print nothing
            // after its start line.
            listener.Stop();

            var (code, output) = Run();

            Assert.Equal(0, code);
            Assert.Equal("update service started", output.Trim());
        }

        [Fact]
        public void New_version_stages_each_file_under_update_data()
        {
            WritePackage(work_dir, true, "1.0");
            WritePackage(repo_dir, true, "2.0", "a.txt", "sub/b.txt", "same.txt", "tool.exe");
            Directory.CreateDirectory(Path.Combine(repo_dir, "sub"));
            File.WriteAllText(Path.Combine(repo_dir, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(repo_dir, "sub/b.txt"), "bee");
            File.WriteAllText(Path.Combine(repo_dir, "same.txt"), "remote");
            File.WriteAllText(Path.Combine(repo_dir, "tool.exe"), "exe 2");
            // a.txt differs in length (3 vs 5 bytes), so it is downloaded. same.txt has equal
            // lengths ("local!" and "remote", 6 each), so the local copy is staged over the stale
            // one. tool.exe also has equal lengths (5) but is still downloaded because it is an
            // .exe.
            File.WriteAllText(Path.Combine(work_dir, "a.txt"), "old");
            File.WriteAllText(Path.Combine(work_dir, "same.txt"), "local!");
            File.WriteAllText(Path.Combine(work_dir, "tool.exe"), "exe 1");
            // staged by an earlier run
            Directory.CreateDirectory(Path.Combine(work_dir, "update_data"));
            File.WriteAllText(Path.Combine(work_dir, "update_data", "same.txt"), "stale");

            var (code, output) = Run();

            string staged = Path.Combine(work_dir, "update_data");
            Assert.Equal(0, code);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(staged, "a.txt")));
            Assert.Equal("bee", File.ReadAllText(Path.Combine(staged, "sub/b.txt")));
            Assert.Equal("local!", File.ReadAllText(Path.Combine(staged, "same.txt")));
            Assert.Equal("exe 2", File.ReadAllText(Path.Combine(staged, "tool.exe")));
            // The counter runs over the remote file list, one to four.
            Assert.Contains("[1/4]Downloading File: a.txt", output);
            Assert.Contains("[4/4]Downloading File: tool.exe", output);
            Assert.Contains("done...", output);
        }

        [Fact]
        public void Path_leaving_update_data_is_skipped()
        {
            WritePackage(work_dir, true, "1.0");
            // ../outside.txt would resolve outside update_data. It must not be written anywhere,
            // and the entry after it must still be staged.
            WritePackage(repo_dir, true, "2.0", "../outside.txt", "a.txt");
            File.WriteAllText(Path.Combine(repo_dir, "outside.txt"), "out");
            File.WriteAllText(Path.Combine(repo_dir, "a.txt"), "new a");

            var (code, _) = Run();

            Assert.Equal(0, code);
            Assert.False(File.Exists(Path.Combine(work_dir, "outside.txt")));
            Assert.Equal("new a", File.ReadAllText(Path.Combine(work_dir, "update_data", "a.txt")));
        }
    }
}
