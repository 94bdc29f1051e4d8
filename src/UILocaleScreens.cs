/*
 * Writes localized text into Unity UI hierarchies, with one public entry point per screen or
 * panel. Each entry takes the root Transform of that screen and returns at once if it is null.
 * Otherwise it calls LocaleUI.SetText with a slash-separated child path relative to that root and
 * a localization key, then finishes with LocaleUI.ApplyLocalizedTmp on the same root. The class
 * keeps no state of its own. The paths must match the hierarchy's object names exactly, including
 * spaces, suffixes such as "Image (3)" and spellings such as "Lanuage".
 */
using UnityEngine;

public static class UILocaleScreens
{
    /// <summary>
    /// Settings screen. It sets the card header and badge, the four section titles, and each row's
    /// title, description and button label. It then sets the texts of the reset-save and
    /// language-select groups. Row objects keep the names IMG_MusicRow and IMG_SoundFxRow even in
    /// groups where they hold other settings, so each key is picked by group plus row, not by row
    /// name.
    /// </summary>
    public static void ApplySettings(Transform root)
    {
        // A null root returns before any lookup, so no text on the screen is touched.
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_BG/IMG_Title/TMP_Title", "settings.title");
        LocaleUI.SetText(root, "IMG_BG/IMG_PauseModeBadge/TMP_Badge", "settings.about_sections");

        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Audio/Image/TMP_SectionTitle", "settings.section.audio");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Display/Image/TMP_SectionTitle", "settings.section.display");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/Image/TMP_SectionTitle", "settings.section.data");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_About/Image/TMP_SectionTitle", "settings.section.about");

        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Audio/IMG_MusicRow/TMP_RowTitle", "settings.music");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Audio/IMG_MusicRow/TMP_RowDescription", "settings.music_desc");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Audio/IMG_SoundFxRow/TMP_RowTitle", "settings.sound_fx");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Audio/IMG_SoundFxRow/TMP_RowDescription", "settings.sound_fx_desc");

        // In the Display group, the object named IMG_MusicRow carries the reduce-motion setting,
        // and only its title and description get keys.
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Display/IMG_MusicRow/TMP_RowTitle", "settings.reduce_motion");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Display/IMG_MusicRow/TMP_RowDescription", "settings.motion_desc");

        // The Data group's rows also have buttons, so each of these rows gets a third key for
        // TMP_ButtonLabel.
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_MusicRow/TMP_RowTitle", "settings.coin_ledger");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_MusicRow/TMP_RowDescription", "settings.ledger_desc");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_MusicRow/Button/TMP_ButtonLabel", "common.open");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_SoundFxRow/TMP_RowTitle", "settings.reset_save");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_SoundFxRow/TMP_RowDescription", "settings.reset_row_desc");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_SoundFxRow/Button/TMP_ButtonLabel", "common.reset");
        // The path keeps the spelling IMG_SwitchLanuage, which must match the object name
        // character for character. This row gets a title and a button label but no description.
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_SwitchLanuage/TMP_RowTitle", "settings.language.row");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_Data/IMG_SwitchLanuage/Button/TMP_ButtonLabel", "common.select");

        // The About group's first row gets a title and a version-line key; its second row gets
        // only a title.
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_About/IMG_MusicRow/TMP_RowTitle", "settings.version");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_About/IMG_MusicRow/TMP_RowDescription", "settings.version_line");
        LocaleUI.SetText(root, "IMG_BG/Scroll View/Viewport/Content/GRP_About/IMG_SoundFxRow/TMP_RowTitle", "settings.local_save");

        // These paths start at GRP_ResetSave and GRP_SelectLanuage instead of IMG_BG, so the two
        // confirmation groups are addressed as direct children of root, beside the settings card.
        LocaleUI.SetText(root, "GRP_ResetSave/IMG_BG/IMG_Title/TMP_Title", "settings.reset_title");
        LocaleUI.SetText(root, "GRP_ResetSave/IMG_BG/IMG_PauseModeBadge/TMP_Badge", "settings.reset_warning");
        LocaleUI.SetText(root, "GRP_ResetSave/IMG_BG/TMP_Message", "settings.reset_body");
        LocaleUI.SetText(root, "GRP_ResetSave/IMG_BG/BTN_Cancel/TMP_ButtonLabel", "common.cancel");
        LocaleUI.SetText(root, "GRP_ResetSave/IMG_BG/BTN_Confirm/TMP_ButtonLabel", "common.confirm");

        // The language picker reuses the section-title key as its heading and the shared
        // common.confirm and common.cancel keys for its buttons.
        LocaleUI.SetText(root, "GRP_SelectLanuage/IMG_BG/IMG_Title/TMP_Title", "settings.section.language");
        LocaleUI.SetText(root, "GRP_SelectLanuage/IMG_BG/IMG_PauseModeBadge/TMP_Badge", "settings.language.choose");
        LocaleUI.SetText(root, "GRP_SelectLanuage/IMG_BG/Image/TMP_Instruction", "settings.language.hint");
        LocaleUI.SetText(root, "GRP_SelectLanuage/IMG_BG/BTN_Confirm/TMP_ButtonLabel", "common.confirm");
        LocaleUI.SetText(root, "GRP_SelectLanuage/IMG_BG/BTN_Cancel/TMP_ButtonLabel", "common.cancel");

        // Runs after every nested path has been written and before the final ApplyLocalizedTmp
        // pass over the root.
        ApplySettingsDuplicateDataSection(root);
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Sets the same seven Data-section keys as the nested block in ApplySettings. The difference
    /// is that these paths begin at GRP_Data directly under root, not under Scroll
    /// View/Viewport/Content, which covers a hierarchy where the group sits at top level.
    /// </summary>
    private static void ApplySettingsDuplicateDataSection(Transform root)
    {
        // The prefix is interpolated into each path, so the first call resolves to
        // GRP_Data/Image/TMP_SectionTitle.
        const string dataGroup = "GRP_Data";
        LocaleUI.SetText(root, $"{dataGroup}/Image/TMP_SectionTitle", "settings.section.data");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_MusicRow/TMP_RowTitle", "settings.coin_ledger");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_MusicRow/TMP_RowDescription", "settings.ledger_desc");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_MusicRow/Button/TMP_ButtonLabel", "common.open");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_SoundFxRow/TMP_RowTitle", "settings.reset_save");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_SoundFxRow/TMP_RowDescription", "settings.reset_row_desc");
        LocaleUI.SetText(root, $"{dataGroup}/IMG_SoundFxRow/Button/TMP_ButtonLabel", "common.reset");
    }

    /// <summary>
    /// Lobby screen: after the null check it only calls ApplyLocalizedTmp, with no explicit
    /// path-to-key pairs.
    /// </summary>
    public static void ApplyLobby(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Check-in screen: sets just the title and the TMP_GameTip line, then runs the shared pass.
    /// </summary>
    public static void ApplyCheckIn(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_BG/IMG_DailyCheckInTitle/TMP_Title", "checkin.title");
        LocaleUI.SetText(root, "IMG_BG/TMP_GameTip", "checkin.miss_note");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Draw screen: same shape as check-in, with a title and a TMP_GameTip line under IMG_BG, but
    /// with draw.* keys.
    /// </summary>
    public static void ApplyDraw(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_BG/IMG_DrawTitle/TMP_Title", "draw.title");
        LocaleUI.SetText(root, "IMG_BG/TMP_GameTip", "draw.hint");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Shop screen: like the lobby, it has no explicit keys and only the ApplyLocalizedTmp call on
    /// the root.
    /// </summary>
    public static void ApplyShop(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Profile screen. It sets the header, the save badge, the four stat labels, the mode-progress
    /// heading and three mode names taken from defs.mode.*.name keys. It also sets the name, avatar
    /// and save-button labels.
    /// </summary>
    public static void ApplyProfile(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_BG/IMG_Title/TMP_Title", "profile.title");
        LocaleUI.SetText(root, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo", "profile.local_save");

        LocaleUI.SetText(root, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_LevelsCleared/TMP_LevelsClearedLabel", "profile.levels_cleared");
        LocaleUI.SetText(root, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_SetsServed/TMP_SetsServedLabel", "profile.sets_served");
        LocaleUI.SetText(root, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_BestScore/TMP_BestScoreLabel", "profile.best_score");
        LocaleUI.SetText(root, "IMG_BG/GRP_PlayerBar/GRP_PlayerStats/GRP_CoinsEarned/TMP_CoinsEarnedLabel", "profile.coins_earned");

        LocaleUI.SetText(root, "IMG_BG/GRP_ModeProgress/Image/TMP_ModeProgress", "profile.mode_progress");
        LocaleUI.SetText(root, "IMG_BG/GRP_ModeProgress/GRP_ClassicStand/TMP_ModeClassic", "defs.mode.classic.name");
        LocaleUI.SetText(root, "IMG_BG/GRP_ModeProgress/GRP_RushHour/TMP_ModeRush", "defs.mode.rush.name");
        LocaleUI.SetText(root, "IMG_BG/GRP_ModeProgress/GRP_SealedStand/TMP_ModeSealed", "defs.mode.sealed.name");

        // "Image (3)" is part of the object name in both paths and must be kept exactly, including
        // the space and parentheses.
        LocaleUI.SetText(root, "IMG_BG/GRP_EditName/Image (3)/TMP_NameLabel", "profile.name");
        LocaleUI.SetText(root, "IMG_BG/GRP_AvatarSelect/Image (3)/TMP_AvatarLabel", "profile.avatar");
        LocaleUI.SetText(root, "IMG_BG/GRP_EditName/BTN_Save/TMP_Label", "common.save");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Help screen. It uses the same IMG_DailyCheckInTitle path as the check-in screen, with help.*
    /// keys, plus two section headers and the replay-intro button label.
    /// </summary>
    public static void ApplyHelp(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_BG/IMG_DailyCheckInTitle/TMP_Title", "help.title");
        LocaleUI.SetText(root, "IMG_BG/IMG_PauseModeBadge/TMP_PauseModeInfo", "help.tagline");

        LocaleUI.SetText(root, "IMG_BG/GRP_Content/Viewport/Content/TMP_SectionBasics/Image/TMP_Label", "help.basics");
        LocaleUI.SetText(root, "IMG_BG/GRP_Content/Viewport/Content/TMP_SectionFaq/Image/TMP_Label", "help.faq");

        LocaleUI.SetText(root, "IMG_BG/GRP_Content/Viewport/Content/GRP_BtnReplayIntro/BTN_ReplayIntro/TMP_Label", "help.replay_intro");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Loading screen: the only explicit key is the edition banner text.
    /// </summary>
    public static void ApplyLoading(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_EditionBanner/TMP_EditionInfo", "common.retro_edition");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Start screen: the feature-info text and the footer text both receive the same tagline key.
    /// These paths begin at a child named "bg" in lower case.
    /// </summary>
    public static void ApplyStart(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "bg/IMG_FeatureInfoBG/TMP_FeatureInfo", "common.retro_fruit_tagline");
        LocaleUI.SetText(root, "bg/IMG_FooterBoard/TMP_FooterInfo", "common.retro_fruit_tagline");
        LocaleUI.ApplyLocalizedTmp(root);
    }

    /// <summary>
    /// Pause panel: takes the panel's own Transform, and paths start at its IMG_BG card. It sets
    /// the title, the warning line and the resume and quit button labels.
    /// </summary>
    public static void ApplyPausePanel(Transform panel)
    {
        if (panel == null)
        {
            return;
        }

        LocaleUI.SetText(panel, "IMG_BG/IMG_PauseTitle/TMP_Title", "pause.title");
        LocaleUI.SetText(panel, "IMG_BG/TMP_ProgressWarning", "pause.hint");
        LocaleUI.SetText(panel, "IMG_BG/BTN_Resume/TMP_Label", "common.resume");
        LocaleUI.SetText(panel, "IMG_BG/BTN_Quit/TMP_Label", "common.quit");
        LocaleUI.ApplyLocalizedTmp(panel);
    }

    /// <summary>
    /// Win panel: sets the title, the label of each of the three score rows under
    /// IMG_ClearedScoreBG, and the back button.
    /// </summary>
    public static void ApplyWinPanel(Transform panel)
    {
        if (panel == null)
        {
            return;
        }

        LocaleUI.SetText(panel, "IMG_BG/IMG_Title/TMP_Title", "result.cleared");
        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_SetsServed/TMP_Label", "result.level_bonus");
        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_FruitLeft/TMP_Label", "result.leftover_moves");
        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_MovesLeft/TMP_Label", "result.sets_served");

        LocaleUI.SetText(panel, "IMG_BG/BTN_Back/TMP_Label", "common.back");
        LocaleUI.ApplyLocalizedTmp(panel);
    }

    /// <summary>
    /// Lose panel: titles for both GRP_TimeUp and GRP_NoMoves are set on every call, whichever
    /// outcome occurred. The same three score-row paths as the win panel then get lose-side keys.
    /// </summary>
    public static void ApplyLosePanel(Transform panel)
    {
        if (panel == null)
        {
            return;
        }

        LocaleUI.SetText(panel, "IMG_BG/GRP_TimeUp/IMG_Title/TMP_Title", "result.time_up");
        LocaleUI.SetText(panel, "IMG_BG/GRP_NoMoves/IMG_Title/TMP_Title", "result.no_moves");

        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_SetsServed/TMP_Label", "result.sets_served");
        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_FruitLeft/TMP_Label", "result.fruit_left");
        LocaleUI.SetText(panel, "IMG_BG/IMG_ClearedScoreBG/GRP_MovesLeft/TMP_Label", "result.moves_left");

        LocaleUI.SetText(panel, "IMG_BG/BTN_Back/TMP_Label", "common.back");
        LocaleUI.ApplyLocalizedTmp(panel);
    }

    /// <summary>
    /// Game HUD. It sets the fruit-counter title, the name labels of four power-up buttons and the
    /// tap/drag tip. The key button uses defs.item.key.short while the other three use .name keys.
    /// </summary>
    public static void ApplyGameHud(Transform root)
    {
        if (root == null)
        {
            return;
        }

        LocaleUI.SetText(root, "IMG_GameBoardFrame/IMG_FruitCounterBG/IMG_Title/TMP_Title", "game.still_no_stand");
        LocaleUI.SetText(root, "PowerUpsGroup/BTN_AddMoves/TMP_Name", "defs.item.moves.name");
        LocaleUI.SetText(root, "PowerUpsGroup/BTN_Hammer/TMP_Name", "defs.item.hammer.name");
        LocaleUI.SetText(root, "PowerUpsGroup/BTN_Key/TMP_Name", "defs.item.key.short");
        LocaleUI.SetText(root, "PowerUpsGroup/BTN_Shuffle/TMP_Name", "defs.item.shuffle.name");
        LocaleUI.SetText(root, "IMG_GameTip/TMP_GameTip", "game.tip.tap_drag");
        LocaleUI.ApplyLocalizedTmp(root);
    }
}
