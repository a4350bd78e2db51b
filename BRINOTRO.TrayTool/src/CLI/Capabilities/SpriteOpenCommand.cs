/*
 * Opens or focuses the sprite desktop companion window by calling SpriteWindow.ShowWindow through
 * WpfDispatch, returns a localized success message, and turns a DispatcherUnavailableException
 * into a TargetUnavailable failure carrying the exception message.
 */
using System.Threading;
using System.Threading.Tasks;
using BRINOTRO.TrayTool.CLI.Contracts;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.UI.Sprite;

namespace BRINOTRO.TrayTool.CLI.Capabilities
{
    /// <summary>
    /// CLI 兼容性补全（doc 05 §5.5 G10）：唤出精灵桌面伙伴（最小入口，打开 / 聚焦桌宠窗口）。
    /// 仅提供入口；桌宠对话 / 跟随 / 置顶由 <c>SpriteWindow</c> 自身的用户体验路径承担（doc 05 §5.2.3 #27）。
    /// </summary>
    public sealed class SpriteOpenCommand : CliCapabilityBase
    {
        public override string CommandId => "sprite.open";
        /// <summary>
        /// Expression-bodied, so the localized summary is looked up again through L10n.T on each
        /// read.
        /// </summary>
        public override string Summary   => BRINOTRO.TrayTool.I18n.L10n.T("cli.sprite.open.summary");
        public override CliRiskLevel RiskLevel => CliRiskLevel.Low;

        public override async Task<CliResult> InvokeAsync(CliInvocation inv, CancellationToken ct = default)
        {
            try
            {
                await WpfDispatch.InvokeAsync(() => SpriteWindow.ShowWindow());
                return CliResult.Ok(CommandId, BRINOTRO.TrayTool.I18n.L10n.T("cli.sprite.open.ok"));
            }
            catch (DispatcherUnavailableException ex)
            {
                return CliResult.Fail(CliCode.TargetUnavailable, CommandId, ex.Message);
            }
        }
    }
}
