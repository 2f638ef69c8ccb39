/*
 * Delegate for a message with a RegimeFunctions.ATEseverity level.
 */
namespace BelneLia.AURegimePricing
{
    public delegate void Message(string message, RegimeFunctions.ATEseverity severity);
}
