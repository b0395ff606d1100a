using System.Threading.Tasks;
using CyreTra.UI.Views;

namespace CyreTra.Core.Common
{
    /// <summary>
    /// Asks the user what to do when a saved-as copy is linked to another file's session.
    /// </summary>
    public class SaveAsDetector
    {
        public static Task<SaveAsUserChoice> ShowSaveAsConfirmationDialog(string linkedFilePath, string newFilePath)
        {
            return SaveAsDialog.ShowAsync(linkedFilePath);
        }
    }
}
