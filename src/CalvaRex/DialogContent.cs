/*
 * Carries the header and subheader text shown in a dialog.
 */
namespace CalvaRex
{
    public class DialogContent
    {
        public string Header { get; set; }
        public string Subheader { get; set; }
    }
}
