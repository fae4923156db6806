/*
 * Extension that turns a ModuleOperationResult into localized text from the resources, with one
 * text for each listed value.
 */
using Torrelio.Net.Module;

namespace Torrelio.IPConfig.UI.Components.Model
{
    internal static class ValueDescription
    {
        public static string GetDescription(this ModuleOperationResult moduleOperationResult)
        {
            switch (moduleOperationResult)
            {
                case ModuleOperationResult.Success:
                    return Properties.Resources.ModuleOperationResult_Description_Success;
                case ModuleOperationResult.Rejected:
                    return Properties.Resources.ModuleOperationResult_Description_Rejected;
                case ModuleOperationResult.AuthenticationRejected:
                    return Properties.Resources.ModuleOperationResult_Description_AuthenticationRejected;
                case ModuleOperationResult.AuthenticationRequired:
                    return Properties.Resources.ModuleOperationResult_Description_AuthenticationRequired;
                case ModuleOperationResult.Failed:
                    return Properties.Resources.ModuleOperationResult_Description_Failed;
                case ModuleOperationResult.Timeout:
                    return Properties.Resources.ModuleOperationResult_Description_Timeout;
                // A value with no case falls through to here, such as a member added later or a
                // number cast to the enum. It is formatted into a generic unknown-error text as
                // argument 0, which shows the member name or the raw number.
                default:
                    return string.Format(Properties.Resources.ErrorMessage_Description_UnknownError, moduleOperationResult);
            }
        }
    }
}
