/*
 * Checks for a newer build and installs it through a three-stage TPL Dataflow pipeline. Run builds
 * fresh blocks, posts one VersionCheckMessage, completes the head and waits on the tail. The first
 * stage asks the version endpoint whether the server version differs. The second downloads the
 * installer to the temp folder only when it does, and the last runs it silently and records the
 * new version in ProductsBrowser.Configuration. Stages turn most failures into nothing-to-do
 * messages, all blocks share one cancellation token, and the calling thread stays blocked until
 * the installer exits or cancellation is requested.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using NLog;

namespace OBDALIA.MetaTrader.ExpertAdvisors
{
    /// <summary>
    /// Input to the first stage; CurrentVersion is compared with the server's answer.
    /// </summary>
    public class VersionCheckMessage
    {
        public string CurrentVersion {get;set;} 
        public string APIBaseUrl {get;set;}
    }

    /// <summary>
    /// Output of the version check; IsNewVersion alone decides whether the download stage does any
    /// work.
    /// </summary>
    public class DownloadInstallerMessage
    {
        public bool IsNewVersion {get;set;}
        public string Version {get;set;}
        public string APIBaseUrl {get;set;}
    }

    /// <summary>
    /// Output of the download stage; the installer runs only when IsDownloaded is true and
    /// InstallerPath is non-empty.
    /// </summary>
    public class RunInstallerMessage
    {
        public bool IsDownloaded {get;set;}
        public string InstallerPath {get;set;}
        public string Version {get;set;}
    }

    public class VersionCheckPipeline
    {
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private readonly CancellationToken _cancellationToken;
        private ITargetBlock<VersionCheckMessage> _headBlock;
        private ITargetBlock<RunInstallerMessage> _tailBlock;

        /// <summary>
        /// Builds the URL from APIBaseUrl with trailing slashes removed and appends the configured
        /// version as a bare query string: base "svc/" and version 1.2 give "svc/version?1.2".
        /// APIBaseUrl must be non-null because it is read before the try.
        /// </summary>
        private async Task<DownloadInstallerMessage> VersionCheck(VersionCheckMessage msg)
        {
            string url = msg.APIBaseUrl.Trim().TrimEnd('/') + "/version?" + ProductsBrowser.Configuration.Version;
            _logger.Trace("VersionCheckPipeline:VersionCheck stage - Check version endpoint url: " + url);
            DownloadInstallerMessage output;
            try
            {
                HttpResponseMessage response = await ProductsBrowser.HttpClient.GetAsync(url, _cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                string version = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Strips surrounding double quotes, as found on a JSON string body, so "\"2.0\""
                // becomes 2.0.
                version = version.Trim(new []{'"'});
                _logger.Trace("VersionCheckPipeline:VersionCheck stage - Received response from check version endpoint: " + version + ", installed version " + ProductsBrowser.Configuration.Version);
                // Any difference from CurrentVersion counts as new, so a server version older than
                // the installed one also triggers a download; 1.9 installed against 2.0 sets
                // IsNewVersion true.
                output = new DownloadInstallerMessage()
                {
                    APIBaseUrl =  msg.APIBaseUrl,
                    IsNewVersion = !msg.CurrentVersion.Equals(version),
                    Version = version
                };
            }
            catch (HttpRequestException requestEx)
            {
                _logger.Error(requestEx, "VersionCheckPipeline:VersionCheck stage - There was a problem checking for authorization from " + url + ". The error message was: " + requestEx.Message);
                output = new DownloadInstallerMessage()
                {
                    APIBaseUrl = msg.APIBaseUrl,
                    Version = msg.CurrentVersion,
                    IsNewVersion = false
                };

            }
            catch (Exception ex)
            {
                // This catch also receives cancellation of GetAsync, since that is not an
                // HttpRequestException, so the block's own cancellation handler never sees it; the
                // result means no update.
                _logger.Error(ex, "VersionCheckPipeline:VersionCheck stage - Unexpected error while checking for authorization from " + url + ". The error message was: " + ex.Message);
                output = new DownloadInstallerMessage()
                {
                    APIBaseUrl = msg.APIBaseUrl,
                    Version = msg.CurrentVersion,
                    IsNewVersion = false
                };
            }

            return output;
        }

        /// <summary>
        /// Always writes to the same temp-folder file name and deletes any earlier copy first. That
        /// delete runs outside the try, so a locked file makes this method throw. The download URL
        /// comes from Configuration.Api, not from the message.
        /// </summary>
        private async Task<RunInstallerMessage> DownloadInstaller(DownloadInstallerMessage msg)
        {
            var tmpfolder = Path.GetTempPath();
            var fname = Path.Combine(tmpfolder, "tc.analytics.setup.exe");
            if (File.Exists(fname))
            {
                _logger.Trace("VersionCheckPipeline:DownloadInstaller stage - Deleting existing installer: " + fname);
                File.Delete(fname);
                _logger.Trace("VersionCheckPipeline:DownloadInstaller stage - Existing installer " + fname + " was deleted");
            }

            string url = ProductsBrowser.Configuration.Api.Trim().TrimEnd('/') + "/download";
            _logger.Trace("VersionCheckPipeline:DownloadInstaller stage - Downloading installer from " + url);
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered in memory.
                HttpResponseMessage response = await ProductsBrowser.HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cancellationToken);
                // Cancellation is checked again after the headers arrive, so no file is created
                // once it has been requested.
                if (_cancellationToken.IsCancellationRequested)
                {
                    return new RunInstallerMessage
                    {
                        IsDownloaded = false,
                        InstallerPath = string.Empty,
                        Version = msg.Version
                    };
                }
                response.EnsureSuccessStatusCode();

                try
                {
                    using (FileStream outputStream = File.Create(fname))
                    using (Stream responseStream = await response.Content.ReadAsStreamAsync())
                    {
                        // If copying fails or is cancelled partway, a partial file may stay on
                        // disk. It is not run because the result says not downloaded, and the next
                        // run deletes it.
                        await responseStream.CopyToAsync(outputStream, 81920, _cancellationToken);
                        return new RunInstallerMessage
                        {
                            InstallerPath = fname,
                            IsDownloaded = true,
                            Version = msg.Version
                        };
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException ||
                                           ex is ArgumentNullException ||
                                           ex is ArgumentException ||
                                           ex is PathTooLongException ||
                                           ex is DirectoryNotFoundException ||
                                           ex is IOException ||
                                           ex is NotSupportedException)
                {
                    // File-system errors are only logged; control falls through to the
                    // not-downloaded result at the end.
                    _logger.Error(ex, "VersionCheckPipeline:DownloadInstaller stage - Unable to download installer to file " + fname);

                }
                catch (OperationCanceledException)
                {
                    /* Task was cancelled, so do nothing */
                    _logger.Trace("VersionCheckPipeline:DownloadInstaller stage - Download operation was cancelled.");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "VersionCheckPipeline:DownloadInstaller stage - Unexpected exception while downloading installer from " + url + " into " + fname);
                }

            }
            catch (HttpRequestException requestEx)
            {
                // A non-success status from EnsureSuccessStatusCode lands here.
                _logger.Error(requestEx, "VersionCheckPipeline:DownloadInstaller stage - There was a problem downloading the installer from " + url + ". The error message was: " + requestEx.Message);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "VersionCheckPipeline:DownloadInstaller stage - Unexpected error downloading the installer from " + url + ". The error message was: " + ex.Message);
            }

            return new RunInstallerMessage()
            {
                IsDownloaded = false,
                InstallerPath = string.Empty,
                Version = msg.Version
            };
        }

        /// <summary>
        /// Runs the installer with silent switches and waits for it to exit without checking the
        /// exit code. Configuration.Version is updated only when nothing in the try throws, so a
        /// failed start leaves the old version recorded. Errors are logged at Trace level.
        /// </summary>
        private void ExecuteInstaller(RunInstallerMessage msg)
        {
            if (msg == null || !msg.IsDownloaded || !File.Exists(msg.InstallerPath))
            {
                return;
            }

            _logger.Trace("VersionCheckPipeline:ExecuteInstaller stage - installer downloaded: " + msg.InstallerPath);
            try
            {
                System.Diagnostics.Process.Start(msg.InstallerPath, "/VERYSILENT /SUPPRESSMSGBOXES").WaitForExit();
                _logger.Trace("VersionCheckCommandHandler installer executed: " + msg.InstallerPath);
                if (File.Exists(msg.InstallerPath))
                {
                    File.Delete(msg.InstallerPath);
                }

                ProductsBrowser.Configuration.Version = msg.Version;
            }
            catch (Exception ex)
            {
                _logger.Trace(ex, "VersionCheckPipeline:ExecuteInstaller stage - An unexpected error occurred while executing the installer. Error message was: " + ex.Message);
            }
        }

        /// <summary>
        /// All three blocks share options carrying the cancellation token, so cancelling it cancels
        /// the blocks and their Completion tasks.
        /// </summary>
        private void BuildPipeline()
        {
            ExecutionDataflowBlockOptions opts = new ExecutionDataflowBlockOptions {CancellationToken = _cancellationToken};

            TransformBlock<VersionCheckMessage,DownloadInstallerMessage> blockVersionCheck = new TransformBlock<VersionCheckMessage,DownloadInstallerMessage>(async input =>
            {
                try
                {
                    return await VersionCheck(input).ConfigureAwait(false);

                }
                catch (OperationCanceledException)
                {
                    _logger.Trace("VersionCheckPipeline:VersionCheck stage - The operation was cancelled");
                }

                // After cancellation this returns IsNewVersion false with a null Version, which
                // the next stage treats as nothing to do.
                return new DownloadInstallerMessage
                {
                    IsNewVersion = false
                };
            },opts);
            TransformBlock<DownloadInstallerMessage,RunInstallerMessage> blockDownloadInstaller = new TransformBlock<DownloadInstallerMessage,RunInstallerMessage>(async msg =>
            {
                // Skipping without calling DownloadInstaller keeps a same-version or cancelled run
                // from touching the temp file.
                if (!msg.IsNewVersion || _cancellationToken.IsCancellationRequested)
                {
                    // It is the same version, so do nothing
                    return new RunInstallerMessage
                    {
                        InstallerPath = string.Empty,
                        IsDownloaded = false,
                        Version = msg.Version
                    };
                }

                try
                {
                    return await DownloadInstaller(msg).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    /* Task was cancelled, so do nothing */
                    _logger.Trace("VersionCheckPipeline:DownloadInstaller stage - The operation was cancelled");
                }

                return new RunInstallerMessage
                {
                    InstallerPath = string.Empty,
                    IsDownloaded = false,
                    Version = msg.Version
                };
            },opts);

            ActionBlock<RunInstallerMessage> blockExecInstaller = new ActionBlock<RunInstallerMessage>( msg =>
            {
                // Repeats part of ExecuteInstaller's guard, so messages that carry no installer
                // end here.
                if (!msg.IsDownloaded || string.IsNullOrEmpty(msg.InstallerPath))
                {
                    return;
                }

                try
                {
                    if (!_cancellationToken.IsCancellationRequested)
                    {
                        ExecuteInstaller(msg);
                    }
                }
                catch (OperationCanceledException)
                {
                    /* Task was cancelled, so do nothing */
                    _logger.Trace("VersionCheckPipeline:ExecuteInstaller stage - The operation was cancelled");
                }
            }, opts);

            // PropagateCompletion carries the head's completion, or a fault from any block,
            // through to the tail, which Run waits on.
            DataflowLinkOptions linkOptions = new DataflowLinkOptions { PropagateCompletion = true };
            blockVersionCheck.LinkTo(blockDownloadInstaller, linkOptions);
            blockDownloadInstaller.LinkTo(blockExecInstaller, linkOptions);

            _headBlock = blockVersionCheck;
            _tailBlock = blockExecInstaller;

        }

        public VersionCheckPipeline(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }

        /// <summary>
        /// Each call builds a new pipeline, so one instance can be run again. Cancelling the token
        /// ends the wait with OperationCanceledException, which is handled here. A block fault
        /// instead surfaces from Wait as an AggregateException, which is not caught.
        /// </summary>
        public void Run(VersionCheckMessage input)
        {
            try
            {
                BuildPipeline();
                _headBlock.Post(input);
                _headBlock.Complete();
                _tailBlock.Completion.Wait(_cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _logger.Trace("VersionCheckPipeline - Cancellation requested.");
            }
        }
    }


}
