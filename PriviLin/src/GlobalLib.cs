/*
 * Defines three enums: message box results, message box button sets, and the six LCModule values.
 */
namespace PriviLin
{
    public enum MessageBoxResult
    {
        Ok, Cancel, Yes, No, Error
    }

    public enum MessageBoxButton
    {
        Ok, OkCancel, YesNo, YesNoCancel
    }

    public enum LCModule
    {
        Addressmanagement,
        Pricemanagement,
        Wiki,
        Staffmanagement,
        UnifiedEndpointManagement,
        Financemanagement
    }
}
