using System.Windows.Forms;

namespace BelriNor
{
    enum St { Checking, Downloading, Ready, Error, Busy }
}
