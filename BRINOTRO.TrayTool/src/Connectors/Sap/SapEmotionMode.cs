/*
 * Four emotion-handling modes; Disabled is 2, not the zero default.
 */
namespace BRINOTRO.TrayTool.Connectors.Sap;

public enum SapEmotionMode
{
    PromptInjection = 0,
    SemanticInference = 1,
    Disabled = 2,
    PerMessage = 3,
}
