/*
 * Declares an empty class whose only member is a constructor that does nothing.
 */
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;
namespace CodeUP.Common
{
    public class DataGridViewPrint
    {
        public DataGridViewPrint()
        {
        }
    }
}
