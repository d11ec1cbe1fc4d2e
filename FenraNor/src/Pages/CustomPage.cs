/*
 * Base page type whose virtual EnablePage, DisablePage and Destroy hooks do nothing unless
 * overridden.
 */
using System.Windows.Controls;

namespace FenraNor.Pages
{
    public abstract class CustomPage : Page
    {
        public virtual void EnablePage()
        {
        }

        public virtual void DisablePage()
        {
        }

        public virtual void Destroy()
        {
        }
    }
}
