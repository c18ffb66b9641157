/*
 * Maps each page to "about:" followed by its absolute title path, such as "about:Guide\Setup".
 * Initialize keeps no state.
 */
namespace WikiHelpBuilder
{
    public class PreviewHtmlFileNameConverter : IHtmlFileNameConverter
    {
        #region IHtmlFileNameConverter メンバ

        public void Initialize(Document document)
        {
            
        }

        public string GetFileName(DocumentPage page)
        {
            return "about:" + page.AbsolutePath;
        }

        #endregion
    }
}
