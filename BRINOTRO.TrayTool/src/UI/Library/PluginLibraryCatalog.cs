/*
 * Builds the ordered list of entries shown in the plugin library window: first one entry per
 * installed plugin read from PluginRegistry, then a fixed set of placeholder catalog entries for
 * plugins that are not installed. One case-insensitive Id set is shared by both passes, so the
 * first registry entry with a given Id wins and an installed plugin hides the catalog entry with
 * the same Id. Each installed entry takes its command list from PluginCapabilityBinder, falling
 * back to a prefix search of CliCommandRegistry through GuessNamespace, and its hosting kind from
 * GuessHosting. If reading the registry fails, the error is logged and the catalog entries are
 * still appended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRINOTRO.TrayTool.Plugins;
using BRINOTRO.TrayTool.CLI.Core;
using BRINOTRO.TrayTool.Utils;

namespace BRINOTRO.TrayTool.UI.Library
{
    /// <summary>
    /// 插件库目录（2.0）—— 插件库窗口数据源。
    /// 已装目录优先取注册表（<see cref="PluginEntry"/> + <see cref="IPluginDescriptor"/>）；
    /// 未装目录用「远程目录」占位，安装后走真实状态。
    /// </summary>
    public static class PluginLibraryCatalog
    {
        /// <summary>当前插件注册表 + 预置未装远程目录 → 完整有序目录。</summary>
        public static IReadOnlyList<LibraryEntry> BuildAll()
        {
            // The capacity only presizes the list; it does not limit how many entries can be
            // returned.
            var installend = new List<LibraryEntry>(24);
            // Shared by the registry pass and the catalog pass, and case-insensitive, so
            // "Olobay-Shop" and "olobay-shop" count as the same Id.
            var dedup = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If GetAll or FromInstalled throws partway, entries already added stay in the list
            // and the method goes on to the catalog entries.
            try
            {
                foreach (var e in PluginRegistry.Instance.GetAll())
                {
                    var d = e.Descriptor;
                    // An entry with no descriptor or a blank Id is skipped before it can claim a
                    // slot in the dedup set.
                    if (d == null || String.IsNullOrWhiteSpace(d.Id)) continue;
                    // HashSet.Add returns false for an Id already seen, so a later duplicate is
                    // dropped rather than replacing the first.
                    if (dedup.Add(d.Id))
                        installend.Add(FromInstalled(e));
                }
            }
            catch (Exception ex)
            {
                TtLogChannel.Ui.Exception(ex, "读取已装插件失败，库将只显示目录条目", nameof(BuildAll));
            }

            // Catalog entries run after the registry ones, so an Id such as "olobay-shop" that is
            // already installed is dropped here and its real status shows instead of the Planned
            // placeholder.
            foreach (var cat in BuildCatalogEntries())
            {
                if (dedup.Add(cat.Id))
                    installend.Add(cat);
            }
            // Order is registry order followed by catalog order; no sorting is applied.
            return installend;
        }

        // ─── 已装 ───
        private static LibraryEntry FromInstalled(PluginEntry e)
        {
            // BuildAll is the only caller and has already rejected a null descriptor or a blank
            // Id.
            var d = e.Descriptor;
            IReadOnlyList<string> cmds;
            // Any exception from the binder counts as no declared commands, which sends control to
            // the registry fallback below.
            try { cmds = PluginCapabilityBinder.CommandsOf(d.Id); }
            catch { cmds = Array.Empty<string>(); }

            // 兜底——capability 未声明 CommandsProvided 时，从 CliCommandRegistry 按 pluginId 前缀反查（如 zallador.*、yunjie.*）
            if (cmds.Count == 0)
            {
                // If the CLI registry throws, cmds stays the empty array set above.
                try
                {
                    // Example: "zallador-atlas" maps to the prefix "zallador.", which matches "zallador.*"
                    // command ids. An unmapped Id is used as-is, with the trailing dot appended.
                    var prefix = GuessNamespace(d.Id) + ".";
                    // Both the match and the sort ignore case; with prefix "wt." the id
                    // "wt.voice.start" matches but "wtx.run" does not, because the dot is part of
                    // the prefix.
                    cmds = CliCommandRegistry.Instance.AllCapabilities()
                        .Select(c => c.CommandId)
                        .Where(id => id.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch { /* 无命令源则保持空 */ }
            }

            // Blank descriptor fields get fixed defaults, while Name, Description, LongDescription
            // and Author are copied as they are. Every installed entry is marked Builtin and
            // Official whatever the descriptor says, Ownership is Planned only for status Planned,
            // and RuntimeStatus keeps the raw status.
            return new LibraryEntry
            {
                Id = d.Id,
                Name = d.DisplayName,
                Description = d.Description,
                LongDescription = d.LongDescription,
                Version = String.IsNullOrWhiteSpace(d.Version) ? "—" : d.Version,
                Author = d.Author,
                Category = String.IsNullOrWhiteSpace(d.Category) ? "工具" : d.Category,
                IconGlyph = String.IsNullOrWhiteSpace(d.IconGlyph) ? "◆" : d.IconGlyph,
                IconColor = String.IsNullOrWhiteSpace(d.IconColor) ? "#5B6EF5" : d.IconColor,
                Tags = d.Tags ?? Array.Empty<string>(),
                Commands = cmds,
                Hosting = GuessHosting(d.Id),
                Origin = OriginKind.Builtin,
                Trust = TrustLevel.Official,
                Ownership = e.Status == PluginStatus.Planned ? OwnershipState.Planned : OwnershipState.Owned,
                RuntimeStatus = e.Status
            };
        }

        /// <summary>插件 Id → CliCapability 命名空间（用于 registry 前缀反查）。</summary>
        private static string GuessNamespace(string pluginId) => pluginId switch
        {
            "zallador-atlas"   => "zallador",
            "yunjie-studio" => "yunjie",
            "cubit-bar"     => "cubit",
            "web-companion" => "web",
            "wt-voice"      => "wt",
            "fox-bridge"    => "fox",
            _ => pluginId
        };

        /// <summary>
        /// The switch matches exactly and with case, unlike the dedup set, so an unlisted Id or a
        /// differently cased one gets Native.
        /// </summary>
        private static HostingKind GuessHosting(string pluginId) => pluginId switch
        {
            "yunjie-studio" => HostingKind.WebView,
            "zallador-atlas"   => HostingKind.WebView,
            "cubit-bar"     => HostingKind.Hybrid,
            "web-companion" => HostingKind.Hybrid,
            _ => HostingKind.Native
        };

        // ─── 官方库目录（未装远程条目）───
        private static IReadOnlyList<LibraryEntry> BuildCatalogEntries()
        {
            // Every catalog entry is External, Planned and versioned "—"; they differ only in
            // text, look, Trust and Hosting, and none sets Commands or RuntimeStatus.
            var list = new List<LibraryEntry>();
            // Text comes from L10n.T when BuildAll runs, so after a language switch the new text
            // appears only once BuildAll is called again. This is the only catalog entry that sets
            // LongDescription.
            list.Add(new LibraryEntry
            {
                Id = "olobay-shop",
                Name = I18n.L10n.T("library.card.olobay_name"),
                Description = I18n.L10n.T("library.card.olobay_desc"),
                LongDescription = I18n.L10n.T("library.card.olobay_long"),
                Version = "—", Author = "BRINOTRO Team",
                Category = "工具", IconGlyph = "🛍", IconColor = "#E08A4A",
                Tags = new[] { "电商", "定制", "WebApp" },
                Hosting = HostingKind.WebView,
                Origin = OriginKind.External,
                Trust = TrustLevel.Official,
                Ownership = OwnershipState.Planned
            });
            list.Add(new LibraryEntry
            {
                Id = "sample-shortdrama",
                Name = I18n.L10n.T("library.card.shortdrama_name"),
                Description = I18n.L10n.T("library.card.shortdrama_desc"),
                Version = "—", Author = "社区",
                Category = "内容", IconGlyph = "🎬", IconColor = "#C7629B",
                Tags = new[] { "短剧", "分镜", "创作" },
                Hosting = HostingKind.WebView,
                Origin = OriginKind.External,
                Trust = TrustLevel.Signed,
                Ownership = OwnershipState.Planned
            });
            list.Add(new LibraryEntry
            {
                Id = "sample-nightsound",
                Name = I18n.L10n.T("library.card.nightsound_name"),
                Description = I18n.L10n.T("library.card.nightsound_desc"),
                Version = "—", Author = "社区",
                Category = "娱乐", IconGlyph = "☾", IconColor = "#6C7FD8",
                Tags = new[] { "助眠", "环境音", "定时" },
                Hosting = HostingKind.Native,
                Origin = OriginKind.External,
                Trust = TrustLevel.Signed,
                Ownership = OwnershipState.Planned
            });
            // Trust is Unverified here and for sample-teamsignal, against Official or Signed for
            // the others.
            list.Add(new LibraryEntry
            {
                Id = "sample-clipvault",
                Name = I18n.L10n.T("library.card.clipvault_name"),
                Description = I18n.L10n.T("library.card.clipvault_desc"),
                Version = "—", Author = "社区",
                Category = "工具", IconGlyph = "⎘", IconColor = "#4FA3B8",
                Tags = new[] { "剪贴板", "效率" },
                Hosting = HostingKind.Native,
                Origin = OriginKind.External,
                Trust = TrustLevel.Unverified,
                Ownership = OwnershipState.Planned
            });
            list.Add(new LibraryEntry
            {
                Id = "sample-apilab",
                Name = I18n.L10n.T("library.card.apilab_name"),
                Description = I18n.L10n.T("library.card.apilab_desc"),
                Version = "—", Author = "社区",
                Category = "开发", IconGlyph = "⇄", IconColor = "#7C8B9E",
                Tags = new[] { "接口", "调试", "开发" },
                Hosting = HostingKind.Hybrid,
                Origin = OriginKind.External,
                Trust = TrustLevel.Signed,
                Ownership = OwnershipState.Planned
            });
            list.Add(new LibraryEntry
            {
                Id = "sample-teamsignal",
                Name = I18n.L10n.T("library.card.teamsignal_name"),
                Description = I18n.L10n.T("library.card.teamsignal_desc"),
                Version = "—", Author = "社区",
                Category = "通讯", IconGlyph = "◎", IconColor = "#5FA88A",
                Tags = new[] { "协作", "消息" },
                Hosting = HostingKind.WebView,
                Origin = OriginKind.External,
                Trust = TrustLevel.Unverified,
                Ownership = OwnershipState.Planned
            });
            list.Add(new LibraryEntry
            {
                Id = "sample-assetdesk",
                Name = I18n.L10n.T("library.card.assetdesk_name"),
                Description = I18n.L10n.T("library.card.assetdesk_desc"),
                Version = "—", Author = "社区",
                Category = "内容", IconGlyph = "▤", IconColor = "#B8862E",
                Tags = new[] { "素材", "检索", "归档" },
                Hosting = HostingKind.Native,
                Origin = OriginKind.External,
                Trust = TrustLevel.Signed,
                Ownership = OwnershipState.Planned
            });
            // The order of the Add calls is the order in which these entries appear after the
            // installed ones.
            return list;
        }
    }
}
