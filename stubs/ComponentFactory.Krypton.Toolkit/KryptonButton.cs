// Stand-in for the Krypton toolkit's button, which no registry serves here: Windows Forms' own
// Button does the work.
namespace ComponentFactory.Krypton.Toolkit
{
    public class KryptonButton : System.Windows.Forms.Button
    {
    }
}
