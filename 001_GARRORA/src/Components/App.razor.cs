/*
 * Renders the whole HTML page for every request: a head with charset, viewport, base URL,
 * stylesheets and fonts, and a body that holds the routed UI and the scripts. The head outlet and
 * the Routes component both use InteractiveServer mode, so once blazor.web.js starts, pages and
 * head content update over a server connection. An inline script puts three helpers on window and
 * adds a document-wide click listener. The listener runs in the capture phase on clicks on a
 * button whose text is cancel or close, or whose aria-label is close. After 250 ms it hides
 * MudBlazor overlays, but only if no dialog is still shown.
 */
using Microsoft.AspNetCore.Components;
namespace GARRORA.Components;
public class App : ComponentBase
{
    /// <summary>
    /// Each integer passed to the builder is a sequence number that the renderer uses to match
    /// frames between renders, so the numbers stay distinct and rise in order through this method.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.AddMarkupContent(0, "<!DOCTYPE html>\r\n");
        __builder.OpenElement(1, "html");
        __builder.AddAttribute(2, "lang", "en");
        __builder.OpenElement(3, "head");
        // A base href of "/" makes the relative _content and _framework URLs below resolve from
        // the site root, whatever the current page path is.
        __builder.AddMarkupContent(4, "<meta charset=\"utf-8\">\r\n    <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">\r\n    <base href=\"/\">\r\n    ");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.ResourcePreloader>(5);
        __builder.CloseComponent();
        __builder.AddMarkupContent(6, "\r\n    ");
        __builder.OpenElement(7, "link");
        __builder.AddAttribute(8, "rel", "stylesheet");
        // Assets looks up the URL a static file is served under by its logical path, while the
        // MudBlazor links further down are written as fixed paths.
        __builder.AddAttribute(9, "href", Assets["app.css"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(10, "\r\n    ");
        __builder.OpenElement(11, "link");
        __builder.AddAttribute(12, "rel", "stylesheet");
        __builder.AddAttribute(13, "href", Assets["GARRORA.styles.css"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(14, "\r\n    <link href=\"https://fonts.googleapis.com/css?family=Roboto:300,400,500,700&display=swap\" rel=\"stylesheet\">\r\n    <link href=\"_content/MudBlazor/MudBlazor.min.css\" rel=\"stylesheet\">\r\n    ");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.ImportMap>(15);
        __builder.CloseComponent();
        __builder.AddMarkupContent(16, "\r\n    ");
        __builder.OpenComponent<global::Microsoft.AspNetCore.Components.Web.HeadOutlet>(17);
        // Giving HeadOutlet the same interactive mode as Routes lets interactive pages change the
        // title and head content after the first render.
        global::Microsoft.AspNetCore.Components.IComponentRenderMode __typeRenderMode = global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        __builder.AddComponentRenderMode(__typeRenderMode);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(18, "\r\n\r\n");
        __builder.OpenElement(19, "body");
        __builder.OpenComponent<global::GARRORA.Components.Routes>(20);
        global::Microsoft.AspNetCore.Components.IComponentRenderMode __typeRenderMode0 = global::Microsoft.AspNetCore.Components.Web.RenderMode.InteractiveServer;
        __builder.AddComponentRenderMode(__typeRenderMode0);
        __builder.CloseComponent();
        __builder.AddMarkupContent(21, "\r\n    ");
        __builder.OpenElement(22, "script");
        // This script starts the interactive connection that the two InteractiveServer components
        // above depend on.
        __builder.AddAttribute(23, "src", Assets["_framework/blazor.web.js"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(24, "\r\n    <script src=\"_content/MudBlazor/MudBlazor.min.js\"></script>\r\n    ");
        // downloadFileFromBase64 decodes the base64 text to bytes and wraps them in a Blob, using
        // application/octet-stream when no type is given. It clicks a hidden link to the Blob,
        // then removes the link and frees the URL 1.5 seconds later; if anything throws, it
        // retries with a data: URL. isMobileViewport returns true below 768 pixels, so a width of
        // 767 gives true and 768 gives false. garroraNavigate reuses one hidden anchor with a
        // fixed id and clicks it, and sets location.href instead if that throws.
        __builder.AddMarkupContent(25, @"<script>
        window.downloadFileFromBase64 = function (fileName, contentType, base64Data) {
            try {
                const byteCharacters = atob(base64Data);
                const byteNumbers = new Array(byteCharacters.length);
                for (let i = 0; i < byteCharacters.length; i++) {
                    byteNumbers[i] = byteCharacters.charCodeAt(i);
                }
                const byteArray = new Uint8Array(byteNumbers);
                const blob = new Blob([byteArray], { type: contentType || 'application/octet-stream' });
                const blobUrl = URL.createObjectURL(blob);
                
                const link = document.createElement('a');
                link.style.display = 'none';
                link.href = blobUrl;
                link.download = fileName;
                document.body.appendChild(link);
                link.click();
                
                setTimeout(function() {
                    document.body.removeChild(link);
                    URL.revokeObjectURL(blobUrl);
                }, 1500);
            } catch (e) {
                console.error(""Error in downloadFileFromBase64:"", e);
                // Fallback for direct data URL
                const link = document.createElement('a');
                link.download = fileName;
                link.href = ""data:"" + contentType + "";base64,"" + base64Data;
                document.body.appendChild(link);
                link.click();
                document.body.removeChild(link);
            }
        };
        window.isMobileViewport = function () {
            return window.innerWidth < 768;
        };
        window.garroraNavigate = function (path) {
            try {
                var anchor = document.getElementById('garrora-nav-anchor');
                if (!anchor) {
                    anchor = document.createElement('a');
                    anchor.id = 'garrora-nav-anchor';
                    anchor.style.display = 'none';
                    document.body.appendChild(anchor);
                }
                anchor.href = path;
                anchor.click();
            } catch (err) {
                window.location.href = path;
            }
        };

        // Global touch/click fallback for dialog dismissal on mobile/desktop
        document.addEventListener('click', function (e) {
            var target = e.target;
            if (!target) return;
            var btn = target.closest('button, .mud-button, .mud-icon-button');
            if (btn) {
                var text = (btn.innerText || '').trim().toLowerCase();
                var aria = (btn.getAttribute('aria-label') || '').toLowerCase();
                if (text === 'cancel' || aria === 'close' || text === 'close') {
                    setTimeout(function () {
                        var openDialogs = document.querySelectorAll('.mud-dialog:not([style*=""display: none""])');
                        if (openDialogs.length === 0) {
                            document.querySelectorAll('.mud-dialog-container .mud-overlay').forEach(function (el) {
                                el.style.display = 'none';
                            });
                        }
                    }, 250);
                }
            }
        }, true);
    </script>");
        // Closes body and then html, matching the two elements still open, since head was already
        // closed above.
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
#pragma warning restore 1591
