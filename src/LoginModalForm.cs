using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;
internal sealed class LoginModalForm : Form
{
    internal LoginModalForm(AccountState account, string savedPassword, long clientBuild, bool rememberPassword, float scale, HttpClient client) { throw new NotImplementedException(); }
    internal RectangleF LastChronicleBounds { get { throw new NotImplementedException(); } }
    internal void SetRegisterMode(bool register) { throw new NotImplementedException(); }
    internal Bitmap RenderForTest() { throw new NotImplementedException(); }
    internal Bitmap RenderForTest(out List<Rectangle> controls) { throw new NotImplementedException(); }
}
