/*
 * A ListView that turns on optimized double buffering and notification messages, and passes every
 * notified message except WM_ERASEBKGND on to the base handler.
 */
using System.Windows.Forms;

namespace Sollavan
{
	internal class ListViewEx: ListView
	{
		public ListViewEx()
		{
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.EnableNotifyMessage, true);
		}

        protected override void OnNotifyMessage(Message m)
        {
            //Filter out the WM_ERASEBKGND message
            if (m.Msg != 0x14)
            {
                base.OnNotifyMessage(m);
            }
        }
	}
}
