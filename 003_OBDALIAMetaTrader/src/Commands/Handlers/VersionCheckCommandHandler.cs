/*
 * Checks the API for a newer version. When the server reports a different one, it downloads the
 * installer to the temp folder, runs it silently and waits for it to exit. Handle works
 * synchronously, blocking on DownloadInstaller, which wraps DownloadInstallerAsync; a static
 * semaphore lets one download run at a time across all instances sharing the static HttpClient.
 * The response starts as not new and unsuccessful and gets Success and the exit code only after
 * the installer has run. On every early return, including cancellation and download failure, the
 * stored configuration version is left unchanged.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using OBDALIA.MetaTrader.Commands.Responses;
using System.IO;
using OBDALIA.MetaTrader.Extensions;

namespace OBDALIA.MetaTrader.Commands.Handlers
{
    public class VersionCheckCommandHandler : CommandHandler
    {
        /// <summary>
        /// Shared by all instances for the process lifetime; redirects are followed, so a download
        /// URL that redirects still yields the file.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        /// <summary>
        /// An initial and maximum count of 1 make this a process-wide lock around the download.
        /// </summary>
        private static readonly SemaphoreSlim _sharedSemaphore = new SemaphoreSlim(initialCount: 1, maxCount: 1);
        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public override CommandResponse Handle(ICommand command, Configuration configuration, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return null;

            var webClient = new AsyncWebClient(cancellationToken);
            
            // The defaults describe "no update": the current version, not new, not successful,
            // exit code 0.
            var result = new VersionCommandResponse { IsNewVersion = false, Version = configuration.Version, Success = false, ExitCode = 0};
            // The current version is appended as the raw query string, for example version?1.4.2.
            var apiUrl = configuration.Api + "version?" + configuration.Version;
            _logger.Trace("VersionCheckCommandHandler request URL: " + apiUrl);
            var serverVersion = webClient.GetString(apiUrl);
            _logger.Trace("VersionCheckCommandHandler received response from API endpoint: " + serverVersion);

            if (cancellationToken.IsCancellationRequested){
                return result;
            }

            // The reply may be JSON-quoted; trimming double quotes turns "\"1.4.3\"" into 1.4.3
            // before the comparison.
            serverVersion = serverVersion.Trim('\"');
            _logger.Trace("VersionCheckCommandHandler previous version: " + configuration.Version);
               
            // Any difference, including an older server version, triggers the install; the
            // comparison is exact and case-sensitive.
            if (!configuration.Version.Equals(serverVersion))
            {
                if (cancellationToken.IsCancellationRequested) {
                    return result;
                }

                // The file name is fixed, so every run uses the same path and a leftover from an
                // earlier run is deleted first.
                string tempInstallerPath = Path.Combine(Path.GetTempPath(), "tc.analytics.setup.exe");

                if (File.Exists(tempInstallerPath)) {
                    _logger.Trace("VersionCheckCommandHandler delete existing installer: " + tempInstallerPath);
                    File.Delete(tempInstallerPath);
                }

                string downloadURL = configuration.Api + "download";
                _logger.Trace("VersionCheckCommandHandler download URL: " + downloadURL);

                try 
                { 
                    // The using block closes the file before the installer is started below, so
                    // the written file is complete and released when it runs.
                    using (FileStream outFileStream = File.Create(tempInstallerPath)) 
                    { 
                        // Blocks until the download ends; false means it failed or was cancelled,
                        // and any partial file is left at the path.
                        var downloadOK = DownloadInstaller(downloadURL, outFileStream, cancellationToken);

                        if (cancellationToken.IsCancellationRequested) {
                            return result;
                        }

                        if (!downloadOK) {
                            _logger.Trace("VersionCheckCommandHandler download from URL " + downloadURL + " was unsuccessful.");
                            return result;
                        }
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException
                                            || ex is ArgumentException
                                            || ex is ArgumentNullException
                                            || ex is PathTooLongException
                                            || ex is DirectoryNotFoundException
                                            || ex is IOException
                                            || ex is NotSupportedException)
                {
                    // These exception types come from creating or writing the temp file; each ends
                    // the check without updating the version.
                    _logger.Error(ex, "Unable to download installer to file " + tempInstallerPath);
                    return result;
                }
                catch (Exception ex)
                {
                    // Also receives exceptions thrown out of the wait inside DownloadInstaller,
                    // such as OperationCanceledException.
                    _logger.Error(ex, "Unexpected exception while downloading installer from " + downloadURL + " into " + tempInstallerPath);
                    return result;
                }

                if (cancellationToken.IsCancellationRequested) {
                    return result;
                }

                // If the file is missing here, the install step is skipped but the version below
                // is still updated.
                if (File.Exists(tempInstallerPath)) {
                    _logger.Trace("VersionCheckCommandHandler installer downloaded: " + tempInstallerPath);
                    string arguments = "/SILENT";

                    // /SILENT is passed as the installer's command-line argument.
                    var process = Process.Start(tempInstallerPath, arguments);

                    var waitTask = process.WaitForExitAsync(cancellationToken);
                    // Wait throws OperationCanceledException if cancellation comes during the
                    // wait, and that leaves this method uncaught; the checks below handle states
                    // seen after it returns.
                    waitTask.Wait(cancellationToken);

                    if (cancellationToken.IsCancellationRequested) {
                        _logger.Warn(
                            "VersionCheckCommand A cancellation was requested while the installer was running. The VersionCheckCommand handler will exit, but the installation process will continue running as a separate process.");
                        return result;
                    }

                    if (waitTask.IsFaulted) {
                        _logger.Warn("There was an unexpected problem while waiting for the installation process to finish...");
                        return result;
                    }

                    // Success only means the installer ran to exit; a non-zero exit code is still
                    // reported with Success true.
                    result.ExitCode = process.ExitCode;
                    result.Success = true;
                    _logger.Trace("VersionCheckCommandHandler installer executed: " + tempInstallerPath);

                    // Failing to delete the used installer is only logged as a warning and does
                    // not change the result.
                    try {
                        if (File.Exists(tempInstallerPath)) {
                            File.Delete(tempInstallerPath);
                        }
                    }
                    catch (Exception ex) {
                        _logger.Warn(
                            "There was an error while deleting the installer file from " + tempInstallerPath +
                            ". Error message was: " + ex.Message);
                    }
                }
                // The new version is written to the configuration before returning, so the next
                // check compares against it.
                configuration.Version = serverVersion;

                result.IsNewVersion = true;
                result.Version = serverVersion;
            }
            return result;
        }

        /// <summary>
        /// Streams the response at url into outputStream and returns true once the whole body has
        /// been copied. HTTP and other errors are logged and yield false, as does cancellation
        /// noticed after the headers arrive. The semaphore is held for the whole request.
        /// </summary>
        private async Task<bool> DownloadInstallerAsync(string url, Stream outputStream, CancellationToken cancellationToken)
        {
            // These ServicePointManager settings are process-wide and apply to later requests in
            // the process, not just this download.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Ssl3
                                                              | System.Net.SecurityProtocolType.Tls
                                                              | System.Net.SecurityProtocolType.Tls11
                                                              | System.Net.SecurityProtocolType.Tls12;

            // Taken before the try block, so a cancelled wait throws without reaching the finally
            // that would release a semaphore it never acquired.
            await _sharedSemaphore.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);

            try
            {
                var http = new HttpRequestMessage(HttpMethod.Get, url);
                // ResponseHeadersRead returns once the headers arrive, so the body streams
                // straight to the file instead of being buffered in memory first.
                var response = await _httpClient.SendAsync(http, HttpCompletionOption.ResponseHeadersRead, cancellationToken);

                if (cancellationToken.IsCancellationRequested) return false;

                try
                {
                    // A non-success status is logged with its code and reason, then rethrown as
                    // HttpRequestException into the catch below, which gives false.
                    response.EnsureSuccessStatusCode();
                }
                catch (Exception)
                {
                    _logger.Trace(string.Format("Download request failure: {0} {1}", response.StatusCode, response.ReasonPhrase));
                    throw;
                }

                using (var responseStream = await response.Content.ReadAsStreamAsync())
                {
                    // Copies in 81920-byte chunks; cancellation during the copy throws and is
                    // caught by the general catch, which returns false.
                    await responseStream.CopyToAsync(outputStream, 81920, cancellationToken);
                    return true;
                }
            }
            catch (HttpRequestException ex)
            {
                _logger.Error(ex, "Http request to " + url + " failed. Error message was: " + ex.Message);

                if (ex.InnerException != null) {
                    _logger.Error(ex, "   -->> " + ex.InnerException.Message);
                }
            }
            catch (Exception ex) {
                _logger.Error(ex, "Unexpected exception downloading installer from " + url + ". Error message was: " + ex.Message);
            }
            finally
            {
                // Release/return the semaphore
                _sharedSemaphore.Release();
            }

            return false;
        }

        /// <summary>
        /// Blocking wrapper over DownloadInstallerAsync for the synchronous Handle method.
        /// </summary>
        private bool DownloadInstaller(string url, Stream outputStream, CancellationToken cancellationToken) 
        {
            var downloadTask = DownloadInstallerAsync(url, outputStream, cancellationToken);

            // Throws OperationCanceledException if cancelled while waiting, and raises a cancelled
            // task as an AggregateException; both reach Handle's catch blocks.
            downloadTask.Wait(cancellationToken);

            if (cancellationToken.IsCancellationRequested) {
                return false;
            }

            if (downloadTask.IsFaulted) {
                return false;
            }

            // False for any failure the async method caught and logged itself.
            return downloadTask.Result;
        }
    }
}
