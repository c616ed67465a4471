/*
 * Shared string constants naming a parameter key and message name.
 */
namespace PMPOLineItemsCreation
{
    class HelperClass
    {
        internal const string TARGET = "Target";
        internal const string MESSAGENAME = "create";
    }
}
