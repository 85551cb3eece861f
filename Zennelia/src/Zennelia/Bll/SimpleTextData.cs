/*
 * Pairs display text with a value string; GetRegions builds these.
 */
namespace Zennelia.Bll
{
    public class SimpleTextData
    {
        public string Text { get; set; }
        public string Value { get; set; }
    }
}
