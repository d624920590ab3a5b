namespace FenteZo.Designer.Views
{
    /// <summary>One entry of the Script Editor's reference list.</summary>
    public class ReferenceItem
    {
        /// <summary>How the call reads, e.g. <c>OutputText("text")</c>.</summary>
        public string Signature { get; set; } = "";
        public string Summary { get; set; } = "";
        /// <summary>The text put into the script when the entry is chosen.</summary>
        public string InsertText { get; set; } = "";
    }
}
