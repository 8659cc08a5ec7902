/*
 * Turns an email message into a PDF. MAPI messages are first converted to MailMessage. The message
 * is then saved as HTML in memory, its cid: image references are replaced with inline base64 data
 * URIs, and the result gets a fixed stylesheet and, when needed, a full document wrapper. The HTML
 * is written to a temporary file and handed to the external wkhtmltopdf program, which writes the
 * PDF to the requested path or to a temporary file that is then copied into the caller's stream.
 * One lazily created renderer keeps the wkhtmltopdf location it found on PATH for the rest of the
 * run, and IsWkhtmltopdfAvailable falls back to Windows install folders when that location is
 * unusable.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Aspose.Email.Mapi;
using MailMessage = Aspose.Email.MailMessage;

namespace LanvaTor.Helpers
{
    /// <summary>
    /// Generates PDF output for a MailMessage or Mapi message.
    /// Uses Aspose HTML conversion (in-memory) and renders the HTML to PDF using wkhtmltopdf.
    /// </summary>
    public static class PdfHelper
    {
        /// <summary>
        /// Built once and passed to every message-to-HTML save in BuildHtmlAsync; the rendering and
        /// format modes are given as raw enum values cast from numbers.
        /// </summary>
        private static readonly Aspose.Email.HtmlSaveOptions HtmlSaveOptions = new Aspose.Email.HtmlSaveOptions
        {
            ResourceRenderingMode = (Aspose.Email.ResourceRenderingMode)2,
            HtmlFormatOptions = (Aspose.Email.HtmlFormatOptions)119
        };

        // Reuse a single renderer instance for the app's lifetime.
        private static readonly Lazy<WkhtmltopdfPdfRenderer> SharedWkhtmlRenderer = new(() =>
        {
            // Passing no explicit path makes the constructor search PATH, and Lazy runs this only
            // once, so a wkhtmltopdf added to PATH later is not seen by the renderer;
            // IsWkhtmltopdfAvailable still checks the Windows folders on every call.
            return new WkhtmltopdfPdfRenderer(null);
        });

        /// <summary>
        /// Read from the environment on every access, so it can change while the app runs; only "1"
        /// or "true" in any letter case give true, and an unset or other value gives false.
        /// </summary>
        private static bool TimingEnabled =>
            string.Equals(Environment.GetEnvironmentVariable("MD_PDF_TIMING"), "1", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Environment.GetEnvironmentVariable("MD_PDF_TIMING"), "true", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Convert an HTML string into a PDF file.
        /// </summary>
        public static async Task RenderHtmlToPdfAsync(string html, string outputPdfPath, CancellationToken cancellationToken = default)
        {
            // Only the path is validated here; a null or empty HTML string is still written out
            // and passed to wkhtmltopdf.
            if (string.IsNullOrWhiteSpace(outputPdfPath)) throw new ArgumentException("Value cannot be null or whitespace.", nameof(outputPdfPath));
            cancellationToken.ThrowIfCancellationRequested();

            // Goes through the shared renderer, whose private overload finds the executable and
            // uses the output path itself as the label in error messages.
            await SharedWkhtmlRenderer.Value
                .RenderHtmlToPdfAsync(html, outputPdfPath, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Looks first at the path the shared renderer found on PATH, then on Windows at four
        /// Program Files locations in a fixed order. On false, resolvedPath holds the renderer's
        /// unusable path, which may be empty; any exception gives false with an empty path.
        /// </summary>
        public static bool IsWkhtmltopdfAvailable(out string resolvedPath)
        {
            try
            {
                var renderer = SharedWkhtmlRenderer.Value;
                resolvedPath = renderer.WkhtmltopdfPath;
                if (!string.IsNullOrWhiteSpace(resolvedPath) && File.Exists(resolvedPath))
                    return true;

                if (OperatingSystem.IsWindows())
                {
                    string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                    string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                    // The bin-subfolder layouts of the 64-bit and x86 folders are tried before the
                    // flat layouts; a special folder reported as empty turns its candidates into
                    // nulls, which the loop skips.
                    foreach (var candidate in new[]
                             {
                                 string.IsNullOrWhiteSpace(pf) ? null : Path.Combine(pf, "wkhtmltopdf", "bin", "wkhtmltopdf.exe"),
                                 string.IsNullOrWhiteSpace(pfx86) ? null : Path.Combine(pfx86, "wkhtmltopdf", "bin", "wkhtmltopdf.exe"),
                                 string.IsNullOrWhiteSpace(pf) ? null : Path.Combine(pf, "wkhtmltopdf", "wkhtmltopdf.exe"),
                                 string.IsNullOrWhiteSpace(pfx86) ? null : Path.Combine(pfx86, "wkhtmltopdf", "wkhtmltopdf.exe")
                             })
                    {
                        if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        {
                            resolvedPath = candidate;
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                resolvedPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Walks PATH entries in their listed order and returns the first directory that holds
        /// exeName; for example, with entries "C:\a" and "C:\b" both holding the program, "C:\a"
        /// wins. Entries are trimmed and blank ones dropped.
        /// </summary>
        private static bool CanFindOnPath(string exeName, out string resolvedPath)
        {
            resolvedPath = string.Empty;
            try
            {
                string? path = Environment.GetEnvironmentVariable("PATH");
                if (string.IsNullOrWhiteSpace(path)) return false;

                foreach (var dir in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    string candidate;
                    try
                    {
                        // A failure to combine one entry skips only that entry instead of ending
                        // the whole search.
                        candidate = Path.Combine(dir, exeName);
                    }
                    catch
                    {
                        continue;
                    }

                    if (File.Exists(candidate))
                    {
                        resolvedPath = candidate;
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                resolvedPath = string.Empty;
                return false;
            }
        }

        /// <summary>
        /// Every SaveAsPdfAsync overload funnels into SaveAsPdfInternalAsync. Path overloads pass
        /// the path both as target and as error label; stream overloads pass a null path and,
        /// unless one is given, a null label that later shows as "(stream)".
        /// </summary>
        public static Task SaveAsPdfAsync(MailMessage message, string outputPdfPath)
        {
            return SaveAsPdfInternalAsync(message, outputPathForErrors: outputPdfPath, outputStream: null, outputLabel: outputPdfPath, cancellationToken: default);
        }

        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream)
        {
            return SaveAsPdfInternalAsync(message, outputPathForErrors: null, outputStream: outputStream, outputLabel: null, cancellationToken: default);
        }

        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, string outputPdfPath)
        {
            // MAPI messages are converted with default conversion options before entering the
            // shared pipeline.
            var mail = ToMailMessage(mapiMessage);
            return SaveAsPdfInternalAsync(mail, outputPathForErrors: outputPdfPath, outputStream: null, outputLabel: outputPdfPath, cancellationToken: default);
        }

        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream)
        {
            var mail = ToMailMessage(mapiMessage);
            return SaveAsPdfInternalAsync(mail, outputPathForErrors: null, outputStream: outputStream, outputLabel: null, cancellationToken: default);
        }

        public static Task SaveAsPdfAsync(MailMessage message, string outputPdfPath, CancellationToken cancellationToken)
        {
            return SaveAsPdfInternalAsync(message, outputPathForErrors: outputPdfPath, outputStream: null, outputLabel: outputPdfPath, cancellationToken: cancellationToken);
        }

        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream, CancellationToken cancellationToken)
        {
            return SaveAsPdfInternalAsync(message, outputPathForErrors: null, outputStream: outputStream, outputLabel: null, cancellationToken: cancellationToken);
        }

        public static Task SaveAsPdfAsync(MailMessage message, Stream outputStream, string outputLabel, CancellationToken cancellationToken)
        {
            return SaveAsPdfInternalAsync(message, outputPathForErrors: null, outputStream: outputStream, outputLabel: outputLabel, cancellationToken: cancellationToken);
        }

        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, string outputPdfPath, CancellationToken cancellationToken)
        {
            var mail = ToMailMessage(mapiMessage);
            return SaveAsPdfInternalAsync(mail, outputPathForErrors: outputPdfPath, outputStream: null, outputLabel: outputPdfPath, cancellationToken: cancellationToken);
        }

        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream, CancellationToken cancellationToken)
        {
            var mail = ToMailMessage(mapiMessage);
            return SaveAsPdfInternalAsync(mail, outputPathForErrors: null, outputStream: outputStream, outputLabel: null, cancellationToken: cancellationToken);
        }

        public static Task SaveAsPdfAsync(MapiMessage mapiMessage, Stream outputStream, string outputLabel, CancellationToken cancellationToken)
        {
            var mail = ToMailMessage(mapiMessage);
            return SaveAsPdfInternalAsync(mail, outputPathForErrors: null, outputStream: outputStream, outputLabel: outputLabel, cancellationToken: cancellationToken);
        }

        private static MailMessage ToMailMessage(MapiMessage mapiMessage)
        {
            return mapiMessage.ToMailMessage(new Aspose.Email.Mapi.MailConversionOptions());
        }

        private static async Task SaveAsPdfInternalAsync(MailMessage message, string? outputPathForErrors, Stream? outputStream, string? outputLabel, CancellationToken cancellationToken)
        {
            if (message is null) throw new ArgumentNullException(nameof(message));
            // When neither a path nor a stream is given, this throws before any work; when both
            // are given, the stream branch below wins and the path is ignored.
            if (string.IsNullOrWhiteSpace(outputPathForErrors) && outputStream is null)
                throw new ArgumentException("Either outputPath or outputStream must be provided.");
            // The token is checked once here; HTML building does not observe it, so cancellation
            // next takes effect inside the renderer.
            cancellationToken.ThrowIfCancellationRequested();

            var timing = TimingEnabled ? Stopwatch.StartNew() : null;

            // SaveToPdf is heavyweight (WebKit/Chromium). Instead, we render to HTML in-memory (fast), then
            // use the existing wkhtmltopdf renderer to produce PDF.
            string html = await BuildHtmlAsync(message).ConfigureAwait(false);

            // Stream output goes through the renderer's temp-file overload, passing the caller's
            // label for error messages.
            if (outputStream is not null)
            {
                await SharedWkhtmlRenderer.Value
                    .RenderHtmlToPdfAsync(html, outputStream, outputLabel, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // The null-forgiving operator rests on the check above: without a stream the path
                // is non-blank. The public method checks the path and the token again.
                await RenderHtmlToPdfAsync(html, outputPathForErrors!, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Saves the message as HTML into memory, decodes it, inlines cid images and then wraps it;
        /// everything runs synchronously and a completed task is returned.
        /// </summary>
        private static Task<string> BuildHtmlAsync(MailMessage message)
        {
            var htmlTimer = TimingEnabled ? Stopwatch.StartNew() : null;

            string html;

            using (var ms = new MemoryStream())
            {
                message.Save(ms, HtmlSaveOptions);
                htmlTimer?.Restart();

                // Decoding assumes the saved bytes are UTF-8; a leading byte order mark survives
                // as U+FEFF and is removed later in WrapHtml.
                html = Encoding.UTF8.GetString(ms.ToArray());
            }

            html = ReplaceCidImages(html, message);
            return Task.FromResult(WrapHtml(html));
        }

        private static string ReplaceCidImages(string html, MailMessage? mailMessage)
        {
            // Messages without linked resources, or empty HTML, come back unchanged, so no
            // resource streams are copied.
            if (string.IsNullOrEmpty(html) || mailMessage?.LinkedResources == null || mailMessage.LinkedResources.Count == 0)
                return html;

            // Map Content-ID (without angle brackets) to (bytes, mimeType)
            var cidImages = new Dictionary<string, (byte[] Bytes, string MimeType)>(StringComparer.OrdinalIgnoreCase);

            foreach (var resource in mailMessage.LinkedResources)
            {
                // Resources without a stream or a Content-ID are skipped; when two share a
                // Content-ID, ignoring case, the later one replaces the earlier. Each stream is
                // copied from its current position.
                if (resource?.ContentStream is null) continue;
                if (string.IsNullOrWhiteSpace(resource.ContentId)) continue;

                // ContentId may include angle brackets like <id>
                string cid = resource.ContentId.Trim('<', '>');

                using var ms = new MemoryStream();
                resource.ContentStream.CopyTo(ms);

                // A resource without a content type is labelled image/png in its data URI.
                string mimeType = resource.ContentType?.MediaType ?? "image/png";
                cidImages[cid] = (ms.ToArray(), mimeType);
            }

            // If no resource was usable, the regex pass is skipped entirely.
            if (cidImages.Count == 0) return html;

            // Replace src="cid:..." (or single quotes) with base64.
            // Example: <img src="cid:image001.png@..."> or <img src='cid:...'>
            return Regex.Replace(
                html,
                @"src\s*=\s*[\""\']cid:(?<cid>[^\""\'>]+)[\""\']",
                match =>
                {
                    // Example: src='cid:Logo@X' finds a resource stored under "logo@x" because the
                    // keys ignore case; with type image/jpeg the match becomes
                    // src="data:image/jpeg;base64,..." in double quotes. An unknown ID leaves the
                    // original text untouched.
                    string cid = match.Groups["cid"].Value.Trim('<', '>');
                    if (!cidImages.TryGetValue(cid, out var item))
                        return match.Value;

                    string b64 = Convert.ToBase64String(item.Bytes);
                    string dataUri = $"data:{item.MimeType};base64,{b64}";
                    return $"src=\"{dataUri}\"";
                },
                RegexOptions.IgnoreCase | RegexOptions.Compiled);
        }

        /// <summary>
        /// A null or blank input gives an empty string instead of a document.
        /// </summary>
        private static string WrapHtml(string bodyHtml)
        {
            if (string.IsNullOrWhiteSpace(bodyHtml)) return string.Empty;

            // Aspose may prefix some content with BOM/whitespace. Normalize here.
            bodyHtml = StripBomAndLeadingWhitespace(bodyHtml);

            // Inject CSS as-is: Do not rewrite/parse or attempt to "prettify".
            string injectedCss = GetInjectedCss();

            // A full document only gains the stylesheet; a fragment is placed inside a minimal
            // document that declares UTF-8.
            if (LooksLikeFullHtmlDocument(bodyHtml))
            {
                return InjectCssIntoHead(bodyHtml, injectedCss);
            }

            return $@"
                    <!DOCTYPE html>
                    <html>
                    <head>
                        <meta charset='utf-8'>
                        <style>{injectedCss}</style>
                    </head>
                    <body>
                        {bodyHtml}
                    </body>
            </html>";
        }

        /// <summary>
        /// The same stylesheet goes into every document: images are limited to the page width, and
        /// header label spans get a fixed 1.5-inch column so the values line up.
        /// </summary>
        private static string GetInjectedCss()
        {
            return @"
                            body {
                                font-family: Arial, Helvetica, sans-serif;
                                font-size: 12px;
                                margin: 0;
                                padding: 16px;
                                color: #000;
                            }

                            img {
                                max-width: 100%;
                                height: auto;
                            }

                            /* Aspose WriteHeader often emits spans with these classes */
                            .headerLineTitle {
                                display: inline-block;
                                width: 1.5in;
                                white-space: nowrap;
                                margin: 0;
                                font-weight: bold;
                            }

                            .headerLineText {
                                display: inline;
                                margin: 0;
                            }

                            @page {
                                margin: 5mm;
                            }
            ";
        }

        /// <summary>
        /// Searches the whole string, ignoring case, so "&lt;html" or "&lt;!doctype" anywhere, even
        /// inside body text, counts as a full document.
        /// </summary>
        private static bool LooksLikeFullHtmlDocument(string html)
        {
            // Minimal heuristic: if it already includes <html> or a doctype we assume it's a full document.
            if (html.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return html.IndexOf("<!doctype", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string InjectCssIntoHead(string html, string css)
        {
            // Try to find existing <head>.
            int headClose = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            if (headClose >= 0)
            {
                // The style block goes just before the first closing head tag, so it comes after
                // the document's own head content.
                return html.Insert(headClose, "<style>" + css + "</style>");
            }

            // If no head, insert after the first tag
            int htmlOpen = html.IndexOf('>');
            // Example: "<html><body>x</body></html>" becomes
            // "<html><head>...</head><body>x</body></html>" because the first '>' closes the html
            // tag; a string with no '>' comes back unchanged.
            if (htmlOpen >= 0)
            {
                return html.Insert(htmlOpen + 1, "<head><meta charset='utf-8'><style>" + css + "</style></head>");
            }

            return html;
        }

        /// <summary>
        /// Returns the exact HTML the PDF route would render, without running wkhtmltopdf; the
        /// token is checked only before building.
        /// </summary>
        public static async Task<string> BuildHtmlForRenderingAsync(MailMessage message, CancellationToken cancellationToken = default)
        {
            if (message is null) throw new ArgumentNullException(nameof(message));
            cancellationToken.ThrowIfCancellationRequested();

            // Keep the same HTML pipeline used for PDF.
            return await BuildHtmlAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// Renders HTML to PDF with the wkhtmltopdf program: the path given, else the one found on
        /// PATH, else one of the Windows install folders that IsWkhtmltopdfAvailable lists.
        /// </summary>
        private sealed class WkhtmltopdfPdfRenderer
        {
            public string WkhtmltopdfPath { get; }

            /// <summary>
            /// An explicit path is kept even if no file exists there. With null, PATH is searched
            /// for the OS-specific executable name, and a failed search leaves an empty path that
            /// IsWkhtmltopdfAvailable treats as missing.
            /// </summary>
            public WkhtmltopdfPdfRenderer(string? wkhtmltopdfPath)
            {
                WkhtmltopdfPath = wkhtmltopdfPath
                    ?? (CanFindOnPath(OperatingSystem.IsWindows() ? "wkhtmltopdf.exe" : "wkhtmltopdf", out var found) ? found : string.Empty);
            }

            public async Task RenderHtmlToPdfAsync(string html, Stream outputStream, string? outputLabel, CancellationToken cancellationToken)
            {
                // Stream output goes through a uniquely named temp PDF, which is copied into
                // outputStream and then deleted, with deletion errors ignored; the caller's stream
                // is written from its current position and left open.
                var tempPdf = Path.Combine(Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.pdf");
                try
                {
                    await RenderHtmlToPdfAsync(html, tempPdf, cancellationToken, outputLabel ?? "(stream)").ConfigureAwait(false);
                    await using var pdf = File.OpenRead(tempPdf);
                    await pdf.CopyToAsync(outputStream, cancellationToken).ConfigureAwait(false);
                }
                finally
                {
                    try { File.Delete(tempPdf); } catch { }
                }
            }

            /// <summary>
            /// The output path doubles as the label shown in error messages.
            /// </summary>
            public Task RenderHtmlToPdfAsync(string html, string outputPdfPath, CancellationToken cancellationToken) =>
                RenderHtmlToPdfAsync(html, outputPdfPath, cancellationToken, outputPdfPath);

            private async Task RenderHtmlToPdfAsync(string html, string outputPdfPath, CancellationToken cancellationToken, string outputLabel)
            {
                // The Windows folders are tried only after this renderer has been built, because
                // IsWkhtmltopdfAvailable asks the shared renderer first.
                if (!IsWkhtmltopdfAvailable(out var exe))
                    throw new InvalidOperationException($"Cannot write PDF '{outputLabel}': wkhtmltopdf was not found.");

                // wkhtmltopdf is given file paths, so the HTML goes to a uniquely named temp file,
                // written as UTF-8 to match the --encoding argument below.
                var tempHtml = Path.Combine(Path.GetTempPath(), $"md_pdf_{Guid.NewGuid():N}.html");
                try
                {
                    await File.WriteAllTextAsync(tempHtml, html, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
                    var start = new ProcessStartInfo(exe)
                    {
                        RedirectStandardError = true,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // ArgumentList passes each item as one argument, so paths with spaces need no
                    // quoting. Scripts and local file reads are switched off, and the inline data
                    // URIs for images need neither.
                    foreach (var arg in new[] { "--quiet", "--encoding", "utf-8", "--disable-javascript", "--disable-local-file-access", tempHtml, outputPdfPath })
                        start.ArgumentList.Add(arg);

                    using var process = Process.Start(start)!;
                    // Standard error is read in the background while standard output is awaited,
                    // so neither pipe can fill up and stall the process; the error text appears
                    // only in the failure message.
                    var errors = process.StandardError.ReadToEndAsync(cancellationToken);
                    await process.StandardOutput.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // On cancellation the process and its child processes are killed before
                        // the exception propagates, so no wkhtmltopdf is left running.
                        process.Kill(true);
                        throw;
                    }
                    // wkhtmltopdf can end with code 1 after a page resource failed to load but the
                    // PDF was still written, so the written file decides.
                    if (!File.Exists(outputPdfPath) || new FileInfo(outputPdfPath).Length == 0)
                        throw new InvalidOperationException($"wkhtmltopdf failed to write PDF '{outputLabel}' (exit code {process.ExitCode}): {(await errors).Trim()}");
                }
                finally
                {
                    // The temp HTML is removed whether rendering succeeded or not; a failed delete
                    // is ignored so it cannot replace the render's own result or exception.
                    try { File.Delete(tempHtml); } catch { }
                }
            }
        }

        private static string StripBomAndLeadingWhitespace(string html)
        {
            html = html.TrimStart('\uFEFF');
            return html.TrimStart();
        }
    }
}
