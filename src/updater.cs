/*
 * Holds an updater whose worker method reports progress to subscribers through an event, starting
 * at zero steps.
 */
using System.Windows.Forms;
using System.Management;

namespace fwupgrdtool
{
    public class updater
    {
        public delegate bool ProgressHandler(int steps);

		public event ProgressHandler Progress;

        public updater()
        {

        }

        public void updaterThread() {
			// Subscribe to Progress before calling this: with no handler the event is null and
			// invoking it throws.
			Progress(0);
        }
    }
}
