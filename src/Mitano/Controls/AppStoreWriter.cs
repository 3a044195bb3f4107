/*
 * Supplies the XmlWriter that saves a built object. The text writer opens its file with ASCII
 * encoding each time it is asked, replacing the previous contents.
 */
using System.Xml;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel.Design;

namespace Mitano.Controls
{
    public abstract class AppStoreWriter
    {
        public abstract XmlWriter GetXmlWriter();
    }

    public class AppStoreTextWriter : AppStoreWriter
    {
        private string filename;

        public AppStoreTextWriter(string Filename) { filename = Filename; }

        public override XmlWriter GetXmlWriter()
        {
            return new XmlTextWriter(filename, Encoding.ASCII);
        }
    }
}
