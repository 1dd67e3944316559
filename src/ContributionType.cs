/*
 * Names three contribution kinds, numbered 0 to 2 by declaration order, so reordering them changes
 * their numeric values.
 */
namespace DocxFormatterApp
{
    public enum ContributionType
    {
        PersonQuote,
        IxviroReplied,
        Quote
    }
}
