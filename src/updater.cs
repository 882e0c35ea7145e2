using System.Windows.Forms;
using System.Management;

namespace fwupgrdtool
{
    public class updater
    {
        public delegate bool DelegatEn(int steps);

		public event DelegatEn Delegerer;

        public updater()
        {

        }

        public void updaterThread() {
			// Subscribers run synchronously on the calling thread; their returned bool is
			// discarded.
			Delegerer(0);
        }
    }
}
