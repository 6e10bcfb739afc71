/*
 * Stand-in for the WebView2 WinForms control, whose Edge runtime can't run here: only the members
 * the workbench uses. It shows where its page is served (see CoreWebView2.cs), to open in a browser.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        readonly Label address = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro, Text = "正在准备界面…" };
        public WebView2() { Controls.Add(address); }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public double ZoomFactor { get; set; } = 1;
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(action => { if (!IsDisposed) BeginInvoke(action); });
                CoreWebView2.SourceChanged += delegate { address.Text = "请在浏览器中打开 " + CoreWebView2.Source; };
            }
            return Task.FromResult(0);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
