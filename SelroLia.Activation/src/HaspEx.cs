/*
 * Calls Hasp.Update with update XML and discards the string returned through the ref argument.
 */
using Aladdin.HASP;

namespace SelroLia.Activation
{
    internal class HaspEx
    {
        public static HaspStatus Update(string updateXml)
        {
            string dummy = null;
            return Hasp.Update(updateXml, ref dummy);
        }
    }
}
