/*
 * Pushes localized text onto the settings window: tab headers, section titles, labels, hints,
 * buttons, combo-box items, tooltips and grid column headers all get the string that L10n.T
 * returns for a dotted key. Each assignment overwrites the current value, so running the method
 * again replaces the old text with lookups for whatever language L10n is using then. Most
 * assignments dereference their control with no null check, so it must run only after the named
 * controls exist; a null control would throw NullReferenceException. Two pieces of shared state
 * matter: the _systemPromptIsDefault flag decides whether the prompt box is touched, and
 * SyncVoiceControlToggle runs last.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRINOTRO.TrayTool.I18n;

namespace BRINOTRO.TrayTool.UI;

/// <summary>
/// 设置窗口
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Sets every string in one pass, with no branching on the current language. The assignments
    /// are independent of one another, so the order of the blocks only matters for the few guarded
    /// steps and the final call. A key absent from the string table still yields whatever L10n.T
    /// returns for it, and that value is assigned as is.
    /// </summary>
    private void RefreshSettingsWindowStrings()
    {
        // 窗口 + 标题
        Title = L10n.T("settings.title");
        // The window caption and the in-window title label read the same key, so they always show
        // the same text.
        TitleLabel.Text = L10n.T("settings.title");

        // Tab 标题
        TabGeneral.Header = L10n.T("settings.tab.general");
        TabCharacter.Header = L10n.T("settings.tab.character");
        TabAudio.Header = L10n.T("settings.tab.audio");
        TabGateway.Header = L10n.T("settings.tab.gateway");
        TabAdvanced.Header = L10n.T("settings.tab.advanced");
        LicenseTab.Header = L10n.T("settings.tab.license");
        TabAssistant.Header = L10n.T("settings.tab.assistant");
        TabRpaPro.Header = L10n.T("settings.tab.rpapro");
        TabClawX.Header = L10n.T("settings.tab.clawx");
        TabLfv.Header = L10n.T("settings.tab.lfv");
        TabTTNetPro.Header = L10n.T("settings.tab.ttnetpro");
        TabCohortSync.Header = L10n.T("settings.tab.cohortsync");
        TabAuthority.Header = L10n.T("settings.tab.authority");
        TabScreenCalib.Header = L10n.T("settings.tab.calib");

        // 底部按钮
        SaveButton.Content = L10n.T("settings.save");
        // Buttons and combo-box items take their text through Content, while the labels and hints
        // below take it through Text; a key's value is assigned either way without being changed.
        CancelButton.Content = L10n.T("settings.cancel");

        // ===== 【基础】Tab 文案 =====
        SectionBasic.Text = L10n.T("settings.section.basic");
        LangLabel.Text = L10n.T("settings.language");
        // The automatic-language choice is a combo-box item, so only its Content changes here; its
        // other properties are left alone.
        LangAutoItem.Content = L10n.T("settings.language.auto");
        AutostartLabel.Text = L10n.T("settings.autostart");
        AutostartHint.Text = L10n.T("settings.autostart.hint");
        NotifyLabel.Text = L10n.T("settings.notifications");

        SectionTray.Text = L10n.T("settings.section.tray");
        AnimToggleLabel.Text = L10n.T("settings.tray.anim");
        LeftClickLabel.Text = L10n.T("settings.tray.leftclick");
        // The three left-click choices are relabeled one by one. Their position in the combo box
        // and anything else attached to them stay as they are.
        LeftClickToggleItem.Content = L10n.T("settings.tray.leftclick.toggle");
        LeftClickShowItem.Content = L10n.T("settings.tray.leftclick.show");
        LeftClickSettingsItem.Content = L10n.T("settings.tray.leftclick.settings");

        // ===== 【快捷键】 =====
        SectionHotkeys.Text = L10n.T("settings.section.hotkeys");
        HotkeysHint.Text = L10n.T("settings.hotkeys.hint");
        HotkeysEnabledLabel.Text = L10n.T("settings.hotkey.enable");
        BossKeyLabel.Text = L10n.T("settings.hotkey.boss");
        MuteKeyLabel.Text = L10n.T("settings.hotkey.mute");
        SettingsKeyLabel.Text = L10n.T("settings.hotkey.settings");
        PassThroughKeyLabel.Text = L10n.T("settings.hotkey.passthrough");
        // The pass-through key gets its own hint line, separate from the shared hotkeys hint set
        // above.
        PassThroughKeyHint.Text = L10n.T("settings.hotkey.passthrough.hint");

        // ===== 【守护】=====
        SectionGuardian.Text = L10n.T("settings.section.guardian");
        AutoLaunchLabel.Text = L10n.T("settings.guardian.autolaunch");
        AutoLaunchHint.Text = L10n.T("settings.guardian.autolaunch.hint");
        RestartOnCrashLabel.Text = L10n.T("settings.guardian.restart");
        RestartOnCrashHint.Text = L10n.T("settings.guardian.restart.hint");
        // Only the caption next to the maximum-restart control is set here; the value that control
        // shows is not touched.
        MaxRestartTextLabel.Text = L10n.T("settings.guardian.maxretry");

        // ===== 【游戏主程序路径】=====
        SectionUnityPath.Text = L10n.T("settings.section.unitypath");
        // This browse button reads the general "settings.browse" key, while the OpenClaw browse
        // button further down reads "settings.gateway.browse", so the two can be translated
        // differently.
        BrowseUnityBtn.Content = L10n.T("settings.browse");

        // ===== 【模板快切】 =====
        SectionTemplates.Text = L10n.T("settings.section.templates");
        TemplatesHint.Text = L10n.T("settings.templates.hint");
        // Each template button gets its own key. Only their text changes, not what clicking them
        // does.
        TplStandardBtn.Content = L10n.T("settings.template.standard");
        TplMinimalBtn.Content = L10n.T("settings.template.minimal");
        TplOfficeBtn.Content = L10n.T("settings.template.office");
        TplPresentBtn.Content = L10n.T("settings.template.presentation");
        TplDeveloperBtn.Content = L10n.T("settings.template.developer");

        // 角色 Tab
        CharHintText.Text = L10n.T("settings.char.hint");
        CharSectionAppearance.Text = L10n.T("settings.char.section.appearance");
        CharNameLabel.Text = L10n.T("settings.char.name");
        ShowHudLabel.Text = L10n.T("settings.char.show_hud");
        ShowBubbleLabel.Text = L10n.T("settings.char.show_bubble");
        OpacityTextLabel.Text = L10n.T("settings.char.opacity");
        FontScaleTextLabel.Text = L10n.T("settings.char.fontscale");

        CharSectionAnimation.Text = L10n.T("settings.char.section.animation");
        IdleBehaviorLabel.Text = L10n.T("settings.char.idle");
        BlinkingLabel.Text = L10n.T("settings.char.blink");
        LipSyncLabel.Text = L10n.T("settings.char.lipsync");
        PhysicsLabel.Text = L10n.T("settings.char.physics");
        PhysicsHint.Text = L10n.T("settings.char.physics.hint");
        ReduceMotionLabel.Text = L10n.T("settings.char.reducemotion");
        ReduceMotionHint.Text = L10n.T("settings.char.reducemotion.hint");

        MouseFollowLabel.Text = L10n.T("settings.char.mousefollow");
        // The four mouse-follow choices (off, eyes, head, body) are named one by one, so adding an
        // item to that combo box also needs a line here or it keeps its old text.
        MouseFollowOffItem.Content = L10n.T("settings.char.mousefollow.off");
        MouseFollowEyesItem.Content = L10n.T("settings.char.mousefollow.eyes");
        MouseFollowHeadItem.Content = L10n.T("settings.char.mousefollow.head");
        MouseFollowBodyItem.Content = L10n.T("settings.char.mousefollow.body");

        CharSectionVisual.Text = L10n.T("settings.char.section.visual");

        // 鼠标穿透
        ClickThroughLabel.Text = L10n.T("settings.char.clickthrough");
        ClickThroughHint.Text = L10n.T("settings.char.clickthrough.hint");
        ClickThroughPresetLabel.Text = L10n.T("settings.char.preset");
        ClickThroughPresetHint.Text = L10n.T("settings.char.preset.hint");
        // Relabels the three click-through preset buttons. Their hints sit on the separate
        // ClickThroughPresetHint text block, not on the buttons.
        ClickThroughPresetDisplayBtn.Content = L10n.T("settings.char.preset.display");
        ClickThroughPresetWorkBtn.Content = L10n.T("settings.char.preset.work");
        ClickThroughPresetInteractBtn.Content = L10n.T("settings.char.preset.interact");

        // 分辨率预设
        ResolutionPresetLabel.Text = L10n.T("settings.char.resolution");
        ResolutionCurrentHint.Text = L10n.T("settings.char.resolution.hint");
        ResolutionApplyBtn.Content = L10n.T("settings.char.resolution.apply");

        CharSectionPerformance.Text = L10n.T("settings.char.section.performance");
        QualityLabel.Text = L10n.T("settings.char.quality");
        // Each quality level, from very low to ultra, has its own key and item. The item's
        // position in the list is not used here.
        QualityVeryLowItem.Content = L10n.T("settings.char.quality.verylow");
        QualityLowItem.Content = L10n.T("settings.char.quality.low");
        QualityBalancedItem.Content = L10n.T("settings.char.quality.balanced");
        QualityHighItem.Content = L10n.T("settings.char.quality.high");
        QualityUltraItem.Content = L10n.T("settings.char.quality.ultra");

        FrameRateLabel.Text = L10n.T("settings.char.framerate");
        // The frame-rate choices are named by key, with the number in the key name itself; the
        // displayed text comes entirely from the string table, not from any value on the item.
        FrameRate30Item.Content = L10n.T("settings.char.framerate.30");
        FrameRate60Item.Content = L10n.T("settings.char.framerate.60");
        FrameRate120Item.Content = L10n.T("settings.char.framerate.120");
        FrameRateUncapItem.Content = L10n.T("settings.char.framerate.unlimited");

        VsyncLabel.Text = L10n.T("settings.char.vsync");

        PushUnityBtn.Content = L10n.T("settings.char.push");

        // ===== 【声音】页 =====
        AudioSectionVolume.Text = L10n.T("settings.audio.section.volume");
        VolMasterTextLabel.Text = L10n.T("settings.audio.vol.master");
        VolVoiceTextLabel.Text = L10n.T("settings.audio.vol.voice");
        VolSfxTextLabel.Text = L10n.T("settings.audio.vol.sfx");
        VolBgmTextLabel.Text = L10n.T("settings.audio.vol.bgm");

        AudioSectionTts.Text = L10n.T("settings.audio.section.tts");
        TtsEngineLabel.Text = L10n.T("settings.audio.tts.engine");
        // The three TTS engine choices are relabeled through their named items, so their order in
        // the list plays no part.
        TtsEngineOffItem.Content = L10n.T("settings.audio.tts.engine.off");
        TtsEngineSystemItem.Content = L10n.T("settings.audio.tts.engine.system");
        TtsEngineCustomItem.Content = L10n.T("settings.audio.tts.engine.custom");
        TtsEndpointLabel.Text = L10n.T("settings.audio.tts.endpoint");
        TtsSpeechRateTextLabel.Text = L10n.T("settings.audio.tts.rate");
        TtsPitchTextLabel.Text = L10n.T("settings.audio.tts.pitch");

        AudioSectionStt.Text = L10n.T("settings.audio.section.stt");
        VoiceEnableLabel.Text = L10n.T("settings.audio.stt.enable");
        VoiceEnableHint.Text = L10n.T("settings.audio.stt.enable.hint");
        VoiceHardStartLabel.Text = L10n.T("settings.audio.stt.hardstart");
        VoiceTriggerLabel.Text = L10n.T("settings.audio.stt.trigger");
        VoiceTriggerHint.Text = L10n.T("settings.audio.stt.trigger.hint");
        VoiceTriggerPttItem.Content = L10n.T("settings.audio.stt.trigger.ptt");
        VoiceTriggerWakewordItem.Content = L10n.T("settings.audio.stt.trigger.wakeword");
        VoiceTriggerBothItem.Content = L10n.T("settings.audio.stt.trigger.both");
        VoiceLangLabel.Text = L10n.T("settings.audio.stt.lang");
        // Only the Chinese entry of the recognition-language list is named here; any other entries
        // in that list keep the text they already have.
        VoiceLangZhItem.Content = L10n.T("settings.audio.stt.lang.zh");
        VoicePttLabel.Text = L10n.T("settings.audio.stt.ptt.key");
        VoicePttHint.Text = L10n.T("settings.audio.stt.ptt.hint");
        VoiceWakewordLabel.Text = L10n.T("settings.audio.stt.wakeword");
        VoiceWakewordHint.Text = L10n.T("settings.audio.stt.wakeword.hint");

        AudioSectionEngine.Text = L10n.T("settings.audio.section.engine");
        SttEngineLabelText.Text = L10n.T("settings.audio.engine.label");
        SttEngineHint.Text = L10n.T("settings.audio.engine.hint");
        // Relabels the four recognition engine choices: automatic and three named engines.
        SttEngineAutoItem.Content = L10n.T("settings.audio.engine.auto");
        SttEngineBaiduItem.Content = L10n.T("settings.audio.engine.baidu");
        SttEngineSherpaItem.Content = L10n.T("settings.audio.engine.sherpa");
        SttEngineSapiItem.Content = L10n.T("settings.audio.engine.sapi");
        ModelStorageHint.Text = L10n.T("settings.audio.model.storage");
        AudioPushUnityBtn.Content = L10n.T("settings.audio.push");

        // ===== 【网关】页 =====
        GatewaySectionPath.Text = L10n.T("settings.gateway.section.path");
        OpenClawPathHint.Text = L10n.T("settings.gateway.path.hint");
        GatewaySectionPrimary.Text = L10n.T("settings.gateway.section.primary");
        BackendTypeLabel.Text = L10n.T("settings.gateway.backend.type");
        // Backend choices are relabeled one named item at a time. The selection and the endpoint
        // fields that depend on it are not touched.
        BackendOpenClawItem.Content = L10n.T("settings.gateway.backend.openclaw");
        BackendOllamaItem.Content = L10n.T("settings.gateway.backend.ollama");
        BackendOpenAiItem.Content = L10n.T("settings.gateway.backend.openai");
        BackendCustomItem.Content = L10n.T("settings.gateway.backend.custom");
        ApiEndpointLabel.Text = L10n.T("settings.gateway.api.endpoint");
        ModelNameLabel.Text = L10n.T("settings.gateway.api.model");
        ApiKeyHintLabel.Text = L10n.T("settings.gateway.api.key.hint");
        GatewaySectionParams.Text = L10n.T("settings.gateway.section.params");
        MaxTokensTextLabel.Text = L10n.T("settings.gateway.maxtokens");
        ContextTurnsTextLabel.Text = L10n.T("settings.gateway.context");
        SystemPromptHint.Text = L10n.T("settings.gateway.prompt.hint");
        GatewaySectionFallback.Text = L10n.T("settings.gateway.section.fallback");
        FallbackEnableLabel.Text = L10n.T("settings.gateway.fallback.enable");
        FallbackEnableHint.Text = L10n.T("settings.gateway.fallback.enable.hint");
        FallbackEndpointLabel.Text = L10n.T("settings.gateway.fallback.endpoint");
        FallbackModelLabel.Text = L10n.T("settings.gateway.fallback.model");
        // These two captions use keys from the character and audio groups although they are set
        // inside the gateway block; since every assignment is independent, their place here has no
        // effect. This key starts with "settings.character" rather than "settings.char", and the
        // table needs an entry under exactly that spelling.
        ResolutionSectionLabel.Text = L10n.T("settings.character.section.resolution");
        MicTestSectionLabel.Text = L10n.T("settings.audio.section.mictest");
        GatewayRefreshBtn.Content = L10n.T("settings.gateway.refresh");
        OpenClawPathDirLabel.Text = L10n.T("settings.gateway.path.dir_label");
        BrowseOpenClawBtn.Content = L10n.T("settings.gateway.browse");
        InstallerTitleLabel.Text = L10n.T("settings.gateway.installer.title");
        InstallOcButton.Content = L10n.T("settings.gateway.installer.install_btn");
        CancelInstallButton.Content = L10n.T("settings.gateway.installer.cancel_btn");
        TempHintLabel.Text = L10n.T("settings.gateway.params.temp.hint");
        TopPHintLabel.Text = L10n.T("settings.gateway.params.topp.hint");
        GatewayPushBtn.Content = L10n.T("settings.gateway.push_btn");
        OfficialRelaySectionLabel.Text = L10n.T("settings.gateway.section.official_relay");
        // The relay toggle that follows gets new Content only when its current Content is a plain
        // string. If the toggle is null, the null-conditional makes the test false; if its Content
        // is some other element, that element is kept rather than replaced by text.
        OfficialRelayHintText.Text = L10n.T("settings.gateway.official_relay.hint");
        // 仅当开关内容是纯文本时才替换
        if (OfficialRelayToggle?.Content is string) OfficialRelayToggle.Content = L10n.T("settings.gateway.official_relay.enable");

        // ===== 【高级】页 =====
        AdvancedSectionIpc.Text = L10n.T("settings.advanced.section.ipc");
        // The IPC block sets paired label and hint texts for the named pipe, port, endpoint and
        // launch arguments; only captions change, not the values in the fields.
        AdvancedIpcHint.Text = L10n.T("settings.advanced.ipc.hint");
        NamedPipeLabel.Text = L10n.T("settings.advanced.ipc.namedpipe");
        NamedPipeHint.Text = L10n.T("settings.advanced.ipc.namedpipe.hint");
        IpcPortLabel.Text = L10n.T("settings.advanced.ipc.port.label");
        IpcPortHint.Text = L10n.T("settings.advanced.ipc.port.hint");
        IpcEndpointLabel.Text = L10n.T("settings.advanced.ipc.endpoint.label");
        IpcEndpointHint.Text = L10n.T("settings.advanced.ipc.endpoint.hint");
        UnityArgsLabel.Text = L10n.T("settings.advanced.ipc.args.label");
        UnityArgsHint.Text = L10n.T("settings.advanced.ipc.args.hint");
        AdvancedSectionDebug.Text = L10n.T("settings.advanced.section.debug");
        LogLevelTextLabel.Text = L10n.T("settings.advanced.log.level");
        LogLevelHint.Text = L10n.T("settings.advanced.log.level.hint");
        // The four log levels are relabeled through their named items, so the selected level stays
        // selected.
        LogLevelDebugItem.Content = L10n.T("settings.advanced.log.level.debug");
        LogLevelInfoItem.Content = L10n.T("settings.advanced.log.level.info");
        LogLevelWarningItem.Content = L10n.T("settings.advanced.log.level.warning");
        LogLevelErrorItem.Content = L10n.T("settings.advanced.log.level.error");
        OpenLogFileBtn.Content = L10n.T("settings.advanced.log.open");

        // Export, import and reset each get a label, a hint and a button caption from matching
        // keys that end in "", ".hint" and ".btn".
        AdvancedSectionData.Text = L10n.T("settings.advanced.section.data");
        ExportConfigLabel.Text = L10n.T("settings.advanced.export");
        ExportConfigHint.Text = L10n.T("settings.advanced.export.hint");
        ExportConfigBtn.Content = L10n.T("settings.advanced.export.btn");
        ImportConfigLabel.Text = L10n.T("settings.advanced.import");
        ImportConfigHint.Text = L10n.T("settings.advanced.import.hint");
        ImportConfigBtn.Content = L10n.T("settings.advanced.import.btn");
        ResetConfigLabel.Text = L10n.T("settings.advanced.reset");
        ResetConfigHint.Text = L10n.T("settings.advanced.reset.hint");
        ResetConfigBtn.Content = L10n.T("settings.advanced.reset.btn");

        // ===== 【许可】页 =====
        LicSectionStatus.Text = L10n.T("settings.license.section.status");
        // Only the fixed captions of the license tab are set here; values such as the device count
        // or chain status are not written by this method.
        LicSectionDevices.Text = L10n.T("settings.license.section.devices");
        LicDevicesBoundLabel.Text = L10n.T("settings.license.devices.bound");
        LicDevicesCurrentLabel.Text = L10n.T("settings.license.devices.current");
        // The "no devices" hint is relabeled whether it is visible or not; its visibility is left
        // as is.
        NoDeviceHint.Text = L10n.T("settings.license.devices.none");
        LicSectionChain.Text = L10n.T("settings.license.section.chain");
        ChainStatusLabel.Text = L10n.T("settings.license.chain.status");
        ChainDetailLabel.Text = L10n.T("settings.license.chain.detail");
        BtnVerifyChain.Content = L10n.T("settings.license.chain.verify_btn");
        LicSectionAccount.Text = L10n.T("settings.license.section.account");
        BtnRefreshLicense.Content = L10n.T("settings.license.refresh_btn");
        BtnPortal.Content = L10n.T("settings.license.portal_btn");
        BtnActivate.Content = L10n.T("settings.license.activate_btn");

        // === UiMode 区段 ===
        SectionUiMode.Text = L10n.T("settings.section.uimode");
        // The UI-mode section gets its caption, hint and a note about switching, plus one item per
        // mode below.
        UiModeLabel.Text = L10n.T("settings.uimode.label");
        UiModeHint.Text = L10n.T("settings.uimode.hint");
        // Three mode items are relabeled by name: professional, simple and connect.
        UiModeItemProfessional.Content = L10n.T("settings.uimode.mode.professional");
        UiModeItemSimple.Content = L10n.T("settings.uimode.mode.simple");
        UiModeItemConnect.Content = L10n.T("settings.uimode.mode.connect");
        UiModeSwitchNote.Text = L10n.T("settings.uimode.switchnote");

        // === Assistant 页本地化 ===
        AssistantSectionLabel.Text = L10n.T("settings.assistant.section");
        AssistantSectionHint.Text = L10n.T("settings.assistant.section.hint");
        AssistantEnabledLabel.Text = L10n.T("settings.assistant.enable");
        AssistantSectionWebLabel.Text = L10n.T("settings.assistant.section.web");
        AssistantSummaryLabel.Text = L10n.T("settings.assistant.web.summary");
        AssistantSummaryHint.Text = L10n.T("settings.assistant.web.summary.hint");
        AssistantArchiveLabel.Text = L10n.T("settings.assistant.web.archive");
        AssistantArchiveHint.Text = L10n.T("settings.assistant.web.archive.hint");
        AssistantFormLabel.Text = L10n.T("settings.assistant.web.form");
        AssistantFormHint.Text = L10n.T("settings.assistant.web.form.hint");
        AssistantProfileCaption.Text = L10n.T("settings.assistant.web.profile");
        // The profile label is the one assistant control checked for null before use. When present
        // it is set to the "none" text on every run, which replaces any profile name it was
        // showing.
        if (AssistantProfileLabel != null) AssistantProfileLabel.Text = L10n.T("settings.assistant.profile.none");
        AssistantSectionCronLabel.Text = L10n.T("settings.assistant.section.cron");
        AssistantAddCronBtn.Content = L10n.T("settings.assistant.cron.add");
        AssistantSectionChatLabel.Text = L10n.T("settings.assistant.section.chat");
        AssistantChatReplyLabel.Text = L10n.T("settings.assistant.chat.reply");
        AssistantChatReplyHint.Text = L10n.T("settings.assistant.chat.reply.hint");
        // 狐互联
        AssistantSectionFoxLabel.Text = L10n.T("settings.assistant.section.fox");
        // Only the test button's caption changes here, not its handler.
        McpFoxTestBtn.Content = L10n.T("settings.assistant.fox.test");
        // 本地知识库
        AssistantSectionKbLabel.Text = L10n.T("settings.assistant.section.kb");
        KbArchiveCaption.Text = L10n.T("settings.assistant.kb.archive");
        KbFormCaption.Text = L10n.T("settings.assistant.kb.form");
        KbPrivacyNote.Text = L10n.T("settings.assistant.kb.privacy");
        KbClearBtn.Content = L10n.T("settings.assistant.kb.clear");

        // === Agent 区段 ===
        AdvancedSectionAgent.Text = L10n.T("settings.advanced.section.agent");
        // Each agent option has a label and a hint key ending in ".hint"; the section itself also
        // has an intro hint.
        AdvancedSectionAgentHint.Text = L10n.T("settings.advanced.section.agent.hint");
        AgentOmniLabel.Text = L10n.T("settings.advanced.agent.omni");
        AgentOmniHint.Text = L10n.T("settings.advanced.agent.omni.hint");
        AgentWebLabel.Text = L10n.T("settings.advanced.agent.web");
        AgentWebHint.Text = L10n.T("settings.advanced.agent.web.hint");
        AgentVectorLabel.Text = L10n.T("settings.advanced.agent.vector");
        AgentVectorHint.Text = L10n.T("settings.advanced.agent.vector.hint");
        AgentTutorialLabel.Text = L10n.T("settings.advanced.agent.tutorial");
        AgentTutorialHint.Text = L10n.T("settings.advanced.agent.tutorial.hint");

        // === 连接配置（发现参数 + 直连 + 可观测 + 缓存） ===
        ProSectionLabel.Text = L10n.T("settings.ttnetpro.section");
        // The connection-settings block sets captions for discovery, direct connection, path
        // health and cache, each as label plus hint.
        ProSectionHint.Text = L10n.T("settings.ttnetpro.section.hint");
        ProEnableLabel.Text = L10n.T("settings.ttnetpro.enable");
        ProEnableHint.Text = L10n.T("settings.ttnetpro.enable.hint");
        ProSectionDiscovery.Text = L10n.T("settings.ttnetpro.section.discovery");
        ProSsdpLabel.Text = L10n.T("settings.ttnetpro.ssdp");
        ProSsdpHint.Text = L10n.T("settings.ttnetpro.ssdp.hint");
        ProSsdpHighFreqTitle.Text = L10n.T("settings.ttnetpro.ssdp.highfreq");
        ProSsdpHighFreqHint.Text = L10n.T("settings.ttnetpro.ssdp.highfreq.hint");
        ProPeerCacheLabel.Text = L10n.T("settings.ttnetpro.peercache");
        ProPeerCacheHint.Text = L10n.T("settings.ttnetpro.peercache.hint");
        ProCacheValidityLabel.Text = L10n.T("settings.ttnetpro.cache.validity");
        ProCacheValidityHint.Text = L10n.T("settings.ttnetpro.cache.validity.hint");
        ProAdaptiveScanLabel.Text = L10n.T("settings.ttnetpro.adaptivescan");
        ProAdaptiveScanHint.Text = L10n.T("settings.ttnetpro.adaptivescan.hint");
        ProScanDelayTitle.Text = L10n.T("settings.ttnetpro.scan.delay");
        ProScanDelayHint.Text = L10n.T("settings.ttnetpro.scan.delay.hint");
        ProSectionConn.Text = L10n.T("settings.ttnetpro.section.conn");
        ProUpnpLabel.Text = L10n.T("settings.ttnetpro.upnp");
        ProUpnpHint.Text = L10n.T("settings.ttnetpro.upnp.hint");
        ProLanTimeoutTitle.Text = L10n.T("settings.ttnetpro.lan.timeout");
        ProLanTimeoutHint.Text = L10n.T("settings.ttnetpro.lan.timeout.hint");
        ProRacePresetTitle.Text = L10n.T("settings.ttnetpro.race.preset");
        ProRacePresetHint.Text = L10n.T("settings.ttnetpro.race.preset.hint");
        ProSectionPath.Text = L10n.T("settings.ttnetpro.section.path");
        ProPathHealthLabel.Text = L10n.T("settings.ttnetpro.path.enable");
        ProPathHealthHint.Text = L10n.T("settings.ttnetpro.path.enable.hint");
        ProRttWarnTitle.Text = L10n.T("settings.ttnetpro.rtt.warn");
        ProRttWarnHint.Text = L10n.T("settings.ttnetpro.rtt.warn.hint");
        ProRttSwitchTitle.Text = L10n.T("settings.ttnetpro.rtt.switch");
        ProRttSwitchHint.Text = L10n.T("settings.ttnetpro.rtt.switch.hint");
        ProHysteresisTitle.Text = L10n.T("settings.ttnetpro.hysteresis");
        ProHysteresisHint.Text = L10n.T("settings.ttnetpro.hysteresis.hint");
        ProSectionCache.Text = L10n.T("settings.ttnetpro.section.cache");
        ProCacheCountTitle.Text = L10n.T("settings.ttnetpro.cache.count");
        ProExportCacheBtn.Content = L10n.T("settings.ttnetpro.cache.export");
        ProClearCacheBtn.Content = L10n.T("settings.ttnetpro.cache.clear");
        // Cache-validity items are named by their Tag rather than by position. OfType skips any
        // entry that is not a ComboBoxItem, and each remaining item is handled on its own.
        foreach (var item in ProCacheValidityCombo.Items.OfType<ComboBoxItem>())
        {
            // A Tag that is not a string becomes null here, and that item keeps its current
            // Content.
            var tag = item.Tag as string;
            // Only tags that parse as an int are relabeled; the parsed number goes to L10n.T along
            // with the key. For example, an item tagged "7" has T called with the cache-days key
            // and 7, while an item tagged "abc" is skipped.
            if (tag != null && int.TryParse(tag, out var days))
                item.Content = L10n.T("settings.ttnetpro.cache.days", days);
        }
        // Race presets are relabeled by position: items 0, 1 and 2 become fast, balanced and eco.
        // With fewer than three items none are changed, and with more than three the extra ones
        // are left alone. Each of the first three must be a ComboBoxItem, or the cast throws
        // InvalidCastException.
        if (ProRacePresetCombo.Items.Count >= 3)
        {
            ((ComboBoxItem)ProRacePresetCombo.Items[0]).Content = L10n.T("settings.ttnetpro.race.fast");
            ((ComboBoxItem)ProRacePresetCombo.Items[1]).Content = L10n.T("settings.ttnetpro.race.balanced");
            ((ComboBoxItem)ProRacePresetCombo.Items[2]).Content = L10n.T("settings.ttnetpro.race.eco");
        }

        // CohortSync Tab 文案
        CohortSyncTitle.Text = L10n.T("settings.cohortsync.title");
        // The CohortSync tab gets its title and a caption and hint for each section and sync
        // option.
        CohortSectionMode.Text = L10n.T("settings.cohortsync.section.mode");
        CohortOneClickLabel.Text = L10n.T("settings.cohortsync.oneclick");
        CohortOneClickHint.Text = L10n.T("settings.cohortsync.oneclick.hint");
        CohortSectionMain.Text = L10n.T("settings.cohortsync.section.main");
        CohortEnableLabel.Text = L10n.T("settings.cohortsync.enable");
        CohortEnableHint.Text = L10n.T("settings.cohortsync.enable.hint");
        // The advanced-options label reads the "section.params" key, so it shows the
        // parameters-section title.
        CohortAdvancedLabel.Text = L10n.T("settings.cohortsync.section.params");
        CohortSyncResolutionLabel.Text = L10n.T("settings.cohortsync.sync.resolution");
        CohortSyncResolutionHint.Text = L10n.T("settings.cohortsync.sync.resolution.hint");
        CohortSyncHotkeysLabel.Text = L10n.T("settings.cohortsync.sync.hotkeys");
        CohortSyncHotkeysHint.Text = L10n.T("settings.cohortsync.sync.hotkeys.hint");
        CohortSyncClickThroughLabel.Text = L10n.T("settings.cohortsync.sync.clickthrough");
        CohortSyncClickThroughHint.Text = L10n.T("settings.cohortsync.sync.clickthrough.hint");
        CohortSyncCharDisplayLabel.Text = L10n.T("settings.cohortsync.sync.chardisplay");
        CohortSyncCharDisplayHint.Text = L10n.T("settings.cohortsync.sync.chardisplay.hint");
        CohortSectionPolicy.Text = L10n.T("settings.cohortsync.section.policy");
        CohortPolicySourceLabel.Text = L10n.T("settings.cohortsync.policy.source");
        CohortPolicySourceHint.Text = L10n.T("settings.cohortsync.policy.source.hint");
        CohortSectionBroadcast.Text = L10n.T("settings.cohortsync.section.broadcast");
        CohortBroadcastLabel.Text = L10n.T("settings.cohortsync.broadcast");
        CohortBroadcastHint.Text = L10n.T("settings.cohortsync.broadcast.hint");
        CohortSectionManual.Text = L10n.T("settings.cohortsync.section.manual");
        CohortSyncBroadcastNowBtn.Content = L10n.T("settings.cohortsync.broadcast.now");
        CohortSyncApplyDefaultsBtn.Content = L10n.T("settings.cohortsync.reset.defaults");

        // 根权威（Authority）文案
        AuthorityTitle.Text = L10n.T("settings.authority.title");
        AuthorityTitleHint.Text = L10n.T("settings.authority.title.hint");
        AuthoritySectionMode.Text = L10n.T("settings.authority.section.mode");
        AuthorityModeLabel.Text = L10n.T("settings.authority.mode");
        AuthorityModeHint.Text = L10n.T("settings.authority.mode.hint");
        // Authority modes are also relabeled by position, and only when the combo holds at least
        // four items. Item order must be dynamic, always local, always follow, disabled, or each
        // item will show another mode's name. The same cast rule as for the race presets applies.
        if (AuthModeCombo.Items.Count >= 4)
        {
            ((ComboBoxItem)AuthModeCombo.Items[0]).Content = L10n.T("settings.authority.mode.dynamic");
            ((ComboBoxItem)AuthModeCombo.Items[1]).Content = L10n.T("settings.authority.mode.alwayslocal");
            ((ComboBoxItem)AuthModeCombo.Items[2]).Content = L10n.T("settings.authority.mode.alwaysfollow");
            ((ComboBoxItem)AuthModeCombo.Items[3]).Content = L10n.T("settings.authority.mode.disabled");
        }
        // The remaining authority captions come in label-and-hint pairs for following a specific
        // peer, idle detection, Win32 and the fast path.
        AuthorityFollowTtidLabel.Text = L10n.T("settings.authority.follow.ttid");
        AuthorityFollowTtidHint.Text = L10n.T("settings.authority.follow.ttid.hint");
        AuthoritySectionIdle.Text = L10n.T("settings.authority.section.idle");
        // The idle section's intro text reads the "idle.hint" key, while each idle option below
        // has its own ".hint" key.
        AuthorityIdleIntro.Text = L10n.T("settings.authority.idle.hint");
        AuthorityIdleUserLabel.Text = L10n.T("settings.authority.idle.user");
        AuthorityIdleUserHint.Text = L10n.T("settings.authority.idle.user.hint");
        AuthorityIdleMechLabel.Text = L10n.T("settings.authority.idle.mech");
        AuthorityIdleMechHint.Text = L10n.T("settings.authority.idle.mech.hint");
        AuthorityIdleProgLabel.Text = L10n.T("settings.authority.idle.prog");
        AuthorityIdleProgHint.Text = L10n.T("settings.authority.idle.prog.hint");
        AuthoritySectionWin32.Text = L10n.T("settings.authority.section.win32");
        AuthorityWin32Label.Text = L10n.T("settings.authority.win32");
        AuthorityWin32Hint.Text = L10n.T("settings.authority.win32.hint");
        AuthorityClaimRateLabel.Text = L10n.T("settings.authority.claim.rate");
        AuthorityClaimRateHint.Text = L10n.T("settings.authority.claim.rate.hint");
        AuthoritySectionFastPath.Text = L10n.T("settings.authority.section.fastpath");
        // The fast-path intro uses "fastpath.hint" and the enable switch uses
        // "fastpath.enable.hint", so the two hint texts are separate entries.
        AuthorityFastPathIntro.Text = L10n.T("settings.authority.fastpath.hint");
        AuthorityFastPathLabel.Text = L10n.T("settings.authority.fastpath.enable");
        AuthorityFastPathEnableHint.Text = L10n.T("settings.authority.fastpath.enable.hint");
        AuthorityFpIntervalLabel.Text = L10n.T("settings.authority.fastpath.interval");
        AuthorityFpIntervalHint.Text = L10n.T("settings.authority.fastpath.interval.hint");
        AuthorityFpDeadZoneLabel.Text = L10n.T("settings.authority.fastpath.deadzone");
        AuthorityFpDeadZoneHint.Text = L10n.T("settings.authority.fastpath.deadzone.hint");

        // 主控屏校准引导文案
        CalibTitle.Text = L10n.T("settings.calib.title");
        CalibTitleHint.Text = L10n.T("settings.calib.title.hint");
        CalibStatusCaption.Text = L10n.T("settings.calib.status");
        // The status dot has no text, only a tooltip, so its key is assigned to ToolTip. The two
        // buttons below get both Content and ToolTip.
        CalibStatusDot.ToolTip = L10n.T("settings.calib.status.tooltip");
        CalibSectionAction.Text = L10n.T("settings.calib.section.action");
        BtnOpenCalibWindow.Content = L10n.T("settings.calib.open");
        BtnOpenCalibWindow.ToolTip = L10n.T("settings.calib.open.tooltip");
        BtnRefreshCalibStatus.Content = L10n.T("settings.calib.refresh");
        BtnRefreshCalibStatus.ToolTip = L10n.T("settings.calib.refresh.tooltip");
        CalibSectionRecords.Text = L10n.T("settings.calib.section.records");
        // DataGrid 列头本地化
        {
            // Column headers are matched to keys by index, so the column order must be peer, edge,
            // quality, method, date, active.
            var cols = CalibRecordGrid.Columns;
            // Six header keys; changing the grid's column order means reordering this array to
            // match.
            string[] colKeys = { "settings.calib.col.peer", "settings.calib.col.edge", "settings.calib.col.quality",
                                 "settings.calib.col.method", "settings.calib.col.date", "settings.calib.col.active" };
            // The loop stops at whichever is shorter, the key array or the column list. With four
            // columns only the first four keys are used; with eight, columns 6 and 7 keep their
            // existing headers.
            for (int ci = 0; ci < colKeys.Length && ci < cols.Count; ci++)
                cols[ci].Header = L10n.T(colKeys[ci]);
        }
        // The calibration guide lines each come from their own key: quick, four-point and
        // nine-point manual, and persistence.
        CalibSectionGuide.Text = L10n.T("settings.calib.section.guide");
        CalibGuideQuick.Text = L10n.T("settings.calib.guide.quick");
        CalibGuideManual4.Text = L10n.T("settings.calib.guide.manual4");
        CalibGuideManual9.Text = L10n.T("settings.calib.guide.manual9");
        CalibGuidePersist.Text = L10n.T("settings.calib.guide.persist");

        // Lite 版本占位文案
        ProLiteNoticeText.Text = L10n.T("settings.lite.notice", L10n.T("settings.tab.ttnetpro"));
        // One notice key serves all four locked tabs: the tab's name is looked up first and passed
        // as the argument to the notice text. Since these are the same keys as the tab headers,
        // each notice names its tab as its header does.
        CohortSyncLiteNoticeText.Text = L10n.T("settings.lite.notice", L10n.T("settings.tab.cohortsync"));
        AuthLiteNoticeText.Text = L10n.T("settings.lite.notice", L10n.T("settings.tab.authority"));
        CalibLiteNoticeText.Text = L10n.T("settings.lite.notice", L10n.T("settings.tab.calib"));
        // 仅在系统提示词仍为默认值时才替换为当前语言的默认文案
        if (_systemPromptIsDefault && SystemPromptBox != null)
        {
            // The prompt box is overwritten only while _systemPromptIsDefault is true and the box
            // exists. When the flag is false the box keeps its current text, so a language switch
            // does not replace a prompt that is not marked as default.
            SystemPromptBox.Text = L10n.T("settings.gateway.prompt.default");
        }

        // Runs after every text assignment above, so this method sets nothing after it.
        SyncVoiceControlToggle();
    }

}
