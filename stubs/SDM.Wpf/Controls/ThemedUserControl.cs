// Stands in for the SDM UI controls' themed user control (SDM.UI.Controls.ThemedUserControl): the
// base of plug-in views; here a plain UserControl that takes the host's theme as it comes.
using System.Windows.Controls;

namespace SDM.UI.Controls;

public class ThemedUserControl : UserControl
{
}
