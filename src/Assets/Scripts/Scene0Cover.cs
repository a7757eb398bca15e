/*
 * Drives the cover screen: shows the selected save slot, starts the game in that slot's resume
 * scene, and builds a modal listing three slots. On wake it destroys any live persistent wallet or
 * equipment panel and plays looping music at low volume. Each frame both buttons are disabled
 * while a scene loads or a menu is open.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
public sealed class Scene0Cover : MonoBehaviour
{
    public GameFrontEndSettings Settings;
    public Button StartButton, SaveButton;
    public TMP_Text SelectedSaveText;
    private GameObject slots;
    public int SelectedSlot => GameSaveProfiles.Selected;
    private void Awake()
    {
        StartButton.onClick.AddListener(StartSelected);
        SaveButton.onClick.AddListener(OpenSaves);
        if (Fishing.Shop.PersistentWallet.Active != null) Destroy(Fishing.Shop.PersistentWallet.Active.gameObject);
        if (Fishing.Shop.Scene4EquipmentLoadoutPanel.Active != null) Destroy(Fishing.Shop.Scene4EquipmentLoadoutPanel.Active.gameObject);
        RefreshSelection();
        AudioSource music = GetComponent<AudioSource>();
        if (music != null)
        {
            music.volume = 0.12f;
            music.loop = true;
            music.Play();
        }
    }
    private void Update()
    {
        StartButton.interactable = SaveButton.interactable = !GameSceneFlow.IsLoading && !GameFrontEnd.IsMenuOpen;
    }
    public void RefreshSelection()
    {
        var ledger = GameSaveProfiles.Summary(SelectedSlot);
        // A null summary shows the slot as a new journey.
        SelectedSaveText.text = ledger == null ? "存档 " + SelectedSlot + " · 新的旅程" : "存档 " + SelectedSlot + " · 第 " + ledger.Day + " 天 · 金币 " + ledger.Coins;
    }
    public void StartSelected()
    {
        if (GameSceneFlow.IsLoading || GameFrontEnd.IsMenuOpen) return;
        int slot = SelectedSlot;
        // Selection, load check and load run in that order, and the first failure message replaces
        // the label text.
        if (!GameSaveProfiles.Select(slot, out string message)) { SelectedSaveText.text = message; return; }
        // 继续游戏优先回到存档所在的最近场景。
        string target = GameSaveProfiles.ResumeScene(slot);
        if (!GameSceneFlow.CanLoad(target, out message)) { SelectedSaveText.text = message; return; }
        if (!GameSceneFlow.TryLoad(target, out message)) SelectedSaveText.text = message;
    }
    public void OpenSaves()
    {
        // The previous modal is destroyed so the list is rebuilt from current summaries.
        if (slots != null) Destroy(slots);
        slots = GameMenuUI.Modal(transform, "SaveSlots", Settings, new Vector2(860, 740), out RectTransform panel);
        GameMenuUI.Text(panel, "Title", GamePreferences.Text("选择存档", "Select save"), Settings, 40, new Vector2(0, 284), new Vector2(700, 70), TextAlignmentOptions.Center);
        for (int i = 1; i <= 3; i++)
        {
            // Copied per iteration so each click handler captures its own slot number rather than
            // the loop variable.
            int slot = i;
            var ledger = GameSaveProfiles.Summary(slot);
            // A slot whose files exist but whose summary cannot be read is marked unreadable and
            // its button disabled.
            bool unreadable = ledger == null && GameSaveProfiles.Exists(slot);
            string detail = ledger != null ? GamePreferences.Text("第 " + ledger.Day + " 天   金币 " + ledger.Coins, "Day " + ledger.Day + "   Coins " + ledger.Coins) : unreadable ? GamePreferences.Text("无法读取，文件已保留", "Unreadable — files preserved") : GamePreferences.Text("空存档 · 开始新旅程", "Empty · Start a new voyage");
            // Buttons are spaced 157 units apart: y 155, -2 and -159.
            Button button = GameMenuUI.Button(panel, "Slot" + i, GamePreferences.Text("存档 ", "Save ") + i + "\n" + detail, Settings, new Vector2(0, 155 - (i - 1) * 157), new Vector2(700, 127));
            button.interactable = !unreadable;
            // A successful pick refreshes the label and hides the modal; a failure shows the
            // message instead.
            button.onClick.AddListener(() => { if (GameSaveProfiles.Select(slot, out string message)) { RefreshSelection(); slots.SetActive(false); } else SelectedSaveText.text = message; });
        }
        // Back only hides the modal; the next OpenSaves destroys it.
        GameMenuUI.Button(panel, "Back", GamePreferences.Text("返回", "Back"), Settings, new Vector2(0, -290), new Vector2(300, 62)).onClick.AddListener(() => slots.SetActive(false));
    }
}
