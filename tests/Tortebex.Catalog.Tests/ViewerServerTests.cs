/*
 * Checks that the local viewer server serves both the viewer page and published STEP bytes over
 * HTTP, with the file name percent-escaped in the page URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Tortebex.Catalog.App;
using Xunit;

namespace Tortebex.Catalog.Tests
{
    public class ViewerServerTests
    {
        [Fact]
        public void Serves_the_viewer_page_and_a_published_step_with_an_escaped_name()
        {
            // The build copies the stand-in viewer beside the exe, where MainWindow.GetPreviewUrl looks.
            string viewer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "viewer");
            byte[] step = Encoding.ASCII.GetBytes(Fixture.Step);
            using (var srv = new LocalViewerServer(viewer))
            using (var wc = new WebClient())
            {
                var url = new Uri(srv.PublishStep("a b.step", step));
                // Uri.Query keeps its leading '?', which is trimmed so the check starts at the
                // file parameter, and the space in the name must appear as %20.
                Assert.StartsWith("file=/step/a%20b.step&", url.Query.TrimStart('?'));
                Assert.Equal(File.ReadAllText(Path.Combine(viewer, "STEPViewer", "index.html")), wc.DownloadString(url));
                Assert.Equal(step, wc.DownloadData(new Uri(url, "/step/a%20b.step")));
            }
        }
    }
}
