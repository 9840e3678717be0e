/*
 * Drives the main palette window: it holds the working palette of colour swatches and the saved
 * library, and exposes them to the view through properties, change notifications and commands.
 * Each swatch edit and collection change made outside undo/redo is captured as an ActionPair in an
 * UndoManager, using per-swatch snapshots to recover the previous values. Saving copies the
 * swatches into a Palette and writes the whole library through StorageService, while preferences
 * come from PrefsService at construction and are written back whenever one of them changes. The
 * view reports its content size so the swatch edge length can be fitted to the layout, and
 * tutorial topics are built lazily the first time the help popup opens.
 */
using Pungent_Palettes.Models;
using Pungent_Palettes.Services;
using Pungent_Palettes.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Pungent_Palettes.ViewModels
{
    /// <summary>
    /// View model for the main window; its properties raise PropertyChanged, and its undo recording
    /// relies on the constructor hooking Current only after the first swatch is in place.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Working palette shown in the window; after construction every add and remove outside
        /// undo/redo becomes an undo entry, and swatch sizing is recalculated on every change.
        /// </summary>
        public ObservableCollection<ColorSwatch> Current { get; } = new ObservableCollection<ColorSwatch>();
        /// <summary>
        /// Saved palettes, kept in step with storage: each save or delete writes the whole
        /// collection back.
        /// </summary>
        public ObservableCollection<Palette> Library { get; } = new ObservableCollection<Palette>();

        private string _paletteName = "Untitled";
        public string PaletteName
        {
            get => _paletteName;
            set { _paletteName = value; OnPropertyChanged(); }
        }

        private bool _isVertical;
        public bool IsVertical
        {
            get => _isVertical;
            // Orientation changes the axis swatches are fitted along, so the size is recomputed
            // immediately.
            set { _isVertical = value; OnPropertyChanged(); RecalcSwatchSize(); }
        }

        private bool _topMost;
        public bool TopMost
        {
            get => _topMost;
            set
            {
                _topMost = value;
                OnPropertyChanged();
                TopMostChanged?.Invoke(value);
            }
        }
        /// <summary>
        /// Callback raised with the new TopMost value so the window can apply it; it is not invoked
        /// when unset.
        /// </summary>
        public Action<bool>? TopMostChanged { get; set; }

        // viewport tracking for swatch sizing
        private double _viewportW = 520;
        /// <summary>
        /// Last content size reported through UpdateViewport; these starting values are used only
        /// until the first report.
        /// </summary>
        private double _viewportH = 100;

        /// <summary>
        /// Edge length used before the first recalculation.
        /// </summary>
        private double _swatchSize = 96;
        public double SwatchSize
        {
            get => _swatchSize;
            private set { _swatchSize = value; OnPropertyChanged(); }
        }

        private bool _isSavePopupOpen;
        public bool IsSavePopupOpen
        {
            get => _isSavePopupOpen;
            set
            {
                // The guard keeps the suggested name from being reset when the popup is set open
                // again while already open.
                if (_isSavePopupOpen == value) return;
                _isSavePopupOpen = value;
                OnPropertyChanged();
                // Opening the popup suggests a numbered default one past the library size, so with
                // three saved palettes the suggestion ends in 4.
                if (value)
                    PaletteName = $"Pungent N°.{Library.Count + 1}";

            }
        }

        private bool _isLoadPanelOpen;
        public bool IsLoadPanelOpen
        {
            get => _isLoadPanelOpen;
            set { _isLoadPanelOpen = value; OnPropertyChanged(); }
        }


        // ---------------- SETTINGS + PORTABLE PREFS ----------------
        private AppPreferences _prefs = PrefsService.Load();

        private bool _isSettingsPopupOpen;
        public bool IsSettingsPopupOpen
        {
            get => _isSettingsPopupOpen;
            set { _isSettingsPopupOpen = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Persisted preference; the equality check means an unchanged value neither notifies nor
        /// writes the preferences.
        /// </summary>
        public bool AlwaysOnTop
        {
            get => _prefs.AlwaysOnTop;
            set
            {
                if (_prefs.AlwaysOnTop != value)
                {
                    _prefs.AlwaysOnTop = value;
                    OnPropertyChanged();
                    SavePrefs();
                }
            }
        }

        private bool _isTutorialPopupOpen;
        public bool IsTutorialPopupOpen
        {
            get => _isTutorialPopupOpen;
            set { _isTutorialPopupOpen = value; OnPropertyChanged(); }
        }

        public bool ShowTutorialOnStartup
        {
            get => _prefs.ShowTutorialOnStartup;
            set
            {
                if (_prefs.ShowTutorialOnStartup != value)
                {
                    _prefs.ShowTutorialOnStartup = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DontShowTutorialAgain));
                    SavePrefs();
                }
            }
        }

        /// <summary>
        /// Inverse view of ShowTutorialOnStartup over the same stored flag; both setters raise both
        /// names so checkboxes bound to either stay in step.
        /// </summary>
        public bool DontShowTutorialAgain
        {
            get => !ShowTutorialOnStartup;
            set
            {
                var show = !value;
                if (_prefs.ShowTutorialOnStartup != show)
                {
                    _prefs.ShowTutorialOnStartup = show;
                    OnPropertyChanged(nameof(DontShowTutorialAgain));
                    OnPropertyChanged(nameof(ShowTutorialOnStartup));
                    SavePrefs();
                }
            }
        }

        public int PalettesGeneratedCount
        {
            get => _prefs.PalettesGeneratedCount;
            // Each increment writes the preferences, so the count survives restarts.
            private set
            {
                _prefs.PalettesGeneratedCount = value;
                OnPropertyChanged();
                SavePrefs();
            }
        }

        private bool _isDonationPopupOpen;
        public bool IsDonationPopupOpen
        {
            get => _isDonationPopupOpen;
            set
            {
                if (_isDonationPopupOpen == value) return;
                _isDonationPopupOpen = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Writes the whole preferences object; called after each preference change and after
        /// recording a donation prompt.
        /// </summary>
        private void SavePrefs() => PrefsService.Save(_prefs);
        // -----------------------------------------------------------

        public bool CanDeleteAny => Current.Count > 1;

        // Undo/Redo
        private readonly UndoManager _undoMgr = new UndoManager();
        /// <summary>
        /// Undo and redo report disabled while a TextBoxBase holds keyboard focus; these flags are
        /// re-raised only when the undo manager signals a change.
        /// </summary>
        public bool CanUndo => _undoMgr.CanUndo && !IsTextEditing();
        public bool CanRedo => _undoMgr.CanRedo && !IsTextEditing();
        public ICommand UndoCmd { get; }
        public ICommand RedoCmd { get; }

        // Commands
        public ICommand GenerateCmd { get; }
        public ICommand RefreshSwatchCmd { get; }
        public ICommand AddOneCmd { get; }
        public ICommand CopyHexCmd { get; }
        public ICommand SavePaletteCmd { get; }
        public ICommand LoadPalettesCmd { get; }
        public ICommand LoadPaletteByNameCmd { get; }
        public ICommand DeleteSwatchCmd { get; }
        public ICommand ToggleLockCmd { get; }
        public ICommand PickSwatchColorCmd { get; }
        public ICommand ToggleSavePopupCmd { get; }
        public ICommand CopyHexSingleCmd { get; }
        public ICommand DeletePaletteCmd { get; }
        public ICommand OpenWebsiteCmd { get; }
        private ICommand _openTutorialCmd;
        /// <summary>
        /// Created on first use and reused afterwards; it builds the topics if needed before
        /// showing the popup.
        /// </summary>
        public ICommand OpenTutorialCmd => _openTutorialCmd ??= new RelayCommand(() =>
        {
            EnsureTutorialInitialized();
            IsTutorialPopupOpen = true;
        });
        public ICommand CloseTutorialCmd { get; }
        private ICommand _toggleDonationPanelCmd;
        public ICommand ToggleDonationPanelCmd => _toggleDonationPanelCmd ??= new RelayCommand(() =>
        {
            IsDonationPopupOpen = !IsDonationPopupOpen;
        });


        // ----- Slide Panel Save/Load -----
        public ICommand SavePaletteRequestedCmd { get; }   // from Save button
        /// <summary>
        /// Each read of this property creates a new command; it saves with overwrite allowed and
        /// then closes the prompt.
        /// </summary>
        public ICommand ConfirmOverwriteCmd => new RelayCommand(() =>       // from "Overwrite" button
        {
            SavePaletteInternal(overwrite: true);
            IsOverwritePromptOpen = false;
        });
        public ICommand CancelOverwriteCmd => new RelayCommand(() =>        // from "Cancel" button
        {
            IsOverwritePromptOpen = false;
        });
        public ICommand RemoveOneCmd { get; }              // from the "-" button

        public bool IsOverwritePromptOpen
        {
            get => _isOverwritePromptOpen;
            set { _isOverwritePromptOpen = value; OnPropertyChanged(); }
        }
        private bool _isOverwritePromptOpen;


        // State snapshots for undo/redo on per-swatch changes
        private readonly Dictionary<ColorSwatch, SwatchSnapshot> _snapshots = new();
        /// <summary>
        /// Last recorded name, colour and lock state of one swatch, needed because PropertyChanged
        /// carries no old value; Swatch_PropertyChanged uses it as the undo value and refreshes it
        /// after each recorded edit.
        /// </summary>
        private sealed class SwatchSnapshot
        {
            public string Name;
            public Color Color;
            public bool IsLocked;
            public SwatchSnapshot(ColorSwatch s) { Name = s.Name; Color = s.Color; IsLocked = s.IsLocked; }
            public void UpdateFrom(ColorSwatch s) { Name = s.Name; Color = s.Color; IsLocked = s.IsLocked; }
        }

        /// <summary>
        /// Order matters here: the library and preferences are read first, the initial swatch is
        /// added and attached, and only then are the collection handlers hooked.
        /// </summary>
        public MainViewModel()
        {
            GenerateCmd = new RelayCommand(GenerateContextual);

            RefreshSwatchCmd = new RelayCommand<ColorSwatch>(RefreshSwatch);
            AddOneCmd = new RelayCommand(AddOneColour);
            CopyHexCmd = new RelayCommand(CopyHexes);

            SavePaletteCmd = new RelayCommand(SavePaletteRequested);
            LoadPalettesCmd = new RelayCommand(LoadPalettes);

            LoadPaletteByNameCmd = new RelayCommand<string>(LoadPaletteByName);

            DeleteSwatchCmd = new RelayCommand<ColorSwatch>(DeleteSwatch);
            ToggleLockCmd = new RelayCommand<ColorSwatch>(ToggleLock);
            PickSwatchColorCmd = new RelayCommand<ColorSwatch>(PickSwatchColor);
            ToggleSavePopupCmd = new RelayCommand(() =>
            {
                IsSavePopupOpen = !IsSavePopupOpen;
                IsLoadPanelOpen = false;
            });
            CopyHexSingleCmd = new RelayCommand<ColorSwatch>(CopyHexSingle);
            DeletePaletteCmd = new RelayCommand<string>(DeletePaletteByName);

            SavePaletteRequestedCmd = new RelayCommand(SavePaletteRequested);
            // Removal is allowed only while more than one swatch remains and at least one is
            // unlocked.
            RemoveOneCmd = new RelayCommand(RemoveOne, () => Current.Any(s => !s.IsLocked) && Current.Count > 1);

            // The same text-focus rule as CanUndo and CanRedo gates the commands themselves.
            UndoCmd = new RelayCommand(() => _undoMgr.Undo(), () => _undoMgr.CanUndo && !IsTextEditing());
            RedoCmd = new RelayCommand(() => _undoMgr.Redo(), () => _undoMgr.CanRedo && !IsTextEditing());
            // Any change in the undo history refreshes both the bound flags and the commands'
            // enabled state.
            _undoMgr.Changed += (_, __) =>
            {
                OnPropertyChanged(nameof(CanUndo));
                OnPropertyChanged(nameof(CanRedo));
                (UndoCmd as RelayCommand)?.RaiseCanExecuteChanged();
                (RedoCmd as RelayCommand)?.RaiseCanExecuteChanged();
            };

            CloseTutorialCmd = new RelayCommand(() => IsTutorialPopupOpen = false);
            OpenWebsiteCmd = new RelayCommand(OpenWebsite);

            LoadPalettes();
            AlwaysOnTop = _prefs.AlwaysOnTop;
            if (ShowTutorialOnStartup)
            {
                EnsureTutorialInitialized();
                IsTutorialPopupOpen = true;
            }

            // This first swatch is added before the collection hooks below, so it has no undo
            // entry and undo never empties the palette; it is attached so its colour, hex and lock
            // changes are recorded.
            if (Current.Count == 0)
                Current.Add(new ColorSwatch { Color = RandomColor(), IsLocked = false });
            // Attaching gives the starting swatch a snapshot, so its later colour, name and lock
            // edits are recorded.
            foreach (var s in Current) AttachSwatch(s);

            // This handler runs for every change, including generate's replacement of the whole
            // palette, which unhooks only the undo handler below.
            Current.CollectionChanged += (_, __) =>
            {
                OnPropertyChanged(nameof(CanDeleteAny));
                RecalcSwatchSize();
            };

            // Track collection changes for undo & attach property watchers
            Current.CollectionChanged += Current_CollectionChanged;
        }

        // ----------------------------
        // Palette operations
        // ----------------------------
        private void GenerateContextual()
        {
            // The before list holds the same swatch objects, so undo restores those objects rather
            // than copies.
            var before = Current.ToList();
            var locked = Current.Where(s => s.IsLocked).ToList();

            // A fresh random seed plus the current swatches as context feed the generator.
            var generated = PaletteGenerator.GenerateContextualAuto(RandomColor(), before);

            // Locked swatches come first in their existing order, then generated swatches whose
            // hex matches none of them; for example, locked #AA0000 with generated #AA0000 and
            // #00BB00 gives the locked swatch followed by #00BB00.
            var after = locked.ToList();
            after.AddRange(generated.Where(s => !locked.Any(x => x.Hex == s.Hex)));

            // Counts every generation, including ones later undone.
            PalettesGeneratedCount++;

            // Every hundredth generation opens the donation popup and stores the count it was
            // shown at; for instance a count moving from 99 to 100 triggers it, 101 does not.
            if (PalettesGeneratedCount > 0 && PalettesGeneratedCount % 100 == 0)
            {
                _prefs.LastDonationPromptAt = PalettesGeneratedCount;
                SavePrefs();
                IsDonationPopupOpen = true;
            }

            // Replaces the whole palette as one step for both directions of the undo pair.
            void Apply(IList<ColorSwatch> target)
            {
                // The recording handler is unhooked so the clear and the adds do not become
                // separate undo entries; swatches are detached and attached here by hand instead,
                // which also refreshes their snapshots.
                Current.CollectionChanged -= Current_CollectionChanged;
                try
                {
                    foreach (var sw in Current.ToList())
                        DetachSwatch(sw);

                    Current.Clear();
                    foreach (var s in target)
                    {
                        Current.Add(s);
                        AttachSwatch(s);
                    }
                }
                finally
                {
                    // Re-hooked in finally so recording resumes even if applying throws.
                    Current.CollectionChanged += Current_CollectionChanged;
                }
            }

            // One entry covers the whole replacement; pushing with applyRedo true makes the redo
            // branch perform the change.
            var pair = new ActionPair("Generate palette",
                redo: () => Apply(after),
                undo: () => Apply(before));

            _undoMgr.Push(pair, applyRedo: true);
        }

        /// <summary>
        /// Locked swatches and null are ignored; otherwise the swatch gets a new generated colour,
        /// which Swatch_PropertyChanged records as a colour change.
        /// </summary>
        private void RefreshSwatch(ColorSwatch? sw)
        {
            if (sw is null || sw.IsLocked) return;

            // Includes the swatch's own hex, so a candidate must differ from every colour already
            // in the palette.
            var existing = new HashSet<string>(Current.Select(s => s.Hex), StringComparer.OrdinalIgnoreCase);
            Color baseColor = sw.Color;
            Color? newColor = null;
            // Up to 24 candidates are drawn using the whole palette as context; a candidate is
            // accepted only when its #RRGGBB hex is new, compared ignoring case.
            for (int attempt = 0; attempt < 24; attempt++)
            {
                var candidate = PaletteGenerator.GenerateAdditionalAuto(sw.Color, 1, Current.ToList())
                                            .FirstOrDefault()?.Color ?? baseColor;
                string hex = $"#{candidate.R:X2}{candidate.G:X2}{candidate.B:X2}";
                if (!hex.Equals(sw.Hex, StringComparison.OrdinalIgnoreCase) && !existing.Contains(hex))
                {
                    newColor = candidate;
                    break;
                }
            }

            // After 24 misses one more colour is drawn with only this swatch as context and taken
            // unchecked; if the generator returns nothing the colour stays at its original value.
            newColor ??= PaletteGenerator.GenerateAdditionalAuto(baseColor, 1, new[] { sw }.ToList())
                            .FirstOrDefault()?.Color ?? baseColor;

            sw.Color = newColor.Value;
        }

        /// <summary>
        /// The added swatch is recorded for undo and attached by Current_CollectionChanged, not
        /// here.
        /// </summary>
        private void AddOneColour()
        {
            var seed = RandomColor();
            var colors = PaletteGenerator.GenerateAdditionalAuto(seed, 1, Current.ToList());
            foreach (var sw in colors)
            {
                Current.Add(sw);
            }
        }

        /// <summary>
        /// Each channel falls in 16 to 239, since the upper bound of Next is exclusive.
        /// </summary>
        private static Color RandomColor()
        {
            var rnd = new Random();
            return Color.FromRgb((byte)rnd.Next(16, 240), (byte)rnd.Next(16, 240), (byte)rnd.Next(16, 240));
        }

        /// <summary>
        /// One hex code per line, in palette order.
        /// </summary>
        private void CopyHexes()
        {
            var hexes = string.Join("\n", Current.Select(s => s.Hex));
            Clipboard.SetText(hexes);
        }

        /// <summary>
        /// Replaces any palette with the same name case-insensitively without asking; the swatches
        /// are copied, so later edits do not alter the saved palette.
        /// </summary>
        private void SavePaletteNewName()
        {
            // A blank or whitespace-only name is saved as Untitled.
            var name = (PaletteName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = "Untitled";

            // A same-named palette, compared ignoring case, is dropped before the new one is
            // appended, so a replaced palette moves to the end of the library.
            var existing = Library.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null) Library.Remove(existing);

            Library.Add(new Palette
            {
                Name = name,
                Swatches = Current.Select(s => new ColorSwatch { Color = s.Color, IsLocked = s.IsLocked, Name = s.Name }).ToList()
            });

            StorageService.SavePalettes(Library);
            IsSavePopupOpen = false;
            IsLoadPanelOpen = false;
            IsOverwritePromptOpen = false;
            // The suggestion for the next save is computed after the add, so it counts the palette
            // just saved.
            PaletteName = $"Pungent N°.{Library.Count + 1}";
        }

        /// <summary>
        /// Discards the in-memory list and refills it from storage in the order storage returns.
        /// </summary>
        private void LoadPalettes()
        {
            Library.Clear();
            foreach (var p in StorageService.LoadPalettes())
                Library.Add(p);
        }

        /// <summary>
        /// Lookup ignores case; unknown or blank names leave the palette untouched and the panels
        /// open.
        /// </summary>
        private void LoadPaletteByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var found = Library.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found is null) return;

            // The swatches are removed one at a time, so each removal is recorded like the adds
            // and undoing the load brings the old palette back.
            while (Current.Count > 0) Current.RemoveAt(Current.Count - 1);
            // New swatch objects are created, so edits to the loaded palette never reach the saved
            // one; each add is recorded as its own undo entry.
            foreach (var src in found.Swatches)
                Current.Add(new ColorSwatch { Color = src.Color, IsLocked = src.IsLocked, Name = src.Name });

            IsSavePopupOpen = false;
            IsLoadPanelOpen = false;
        }

        /// <summary>
        /// The last remaining swatch cannot be deleted; the position is captured before removal so
        /// undo can put the swatch back where it was.
        /// </summary>
        private void DeleteSwatch(ColorSwatch? sw)
        {
            if (sw is null || Current.Count <= 1)
                return;

            int idx = Current.IndexOf(sw);

            // Undo clamps the stored index into the current range, so with an index of 5 and three
            // swatches left the swatch goes back at the end.
            var pair = new ActionPair("Delete swatch",
                redo: () => { if (Current.Contains(sw)) Current.Remove(sw); },
                undo: () => { if (!Current.Contains(sw)) Current.Insert(Math.Max(0, Math.Min(idx, Current.Count)), sw); });

            _undoMgr.Push(pair, applyRedo: true);
        }

        /// <summary>
        /// The flip is recorded as a Toggle lock entry through the swatch's PropertyChanged.
        /// </summary>
        private void ToggleLock(ColorSwatch? sw)
        {
            if (sw is null) return;
            sw.IsLocked = !sw.IsLocked;
        }

        /// <summary>
        /// Uses the Windows Forms colour dialog, converting between System.Drawing and WPF colours;
        /// alpha is not carried over and the result is opaque.
        /// </summary>
        private void PickSwatchColor(ColorSwatch? sw)
        {
            if (sw is null) return;
            using var dlg = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                Color = System.Drawing.Color.FromArgb(sw.Color.R, sw.Color.G, sw.Color.B)
            };
            // Cancelling leaves the colour unchanged; accepting sets it and thereby records a
            // colour-change entry.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                sw.Color = Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B);
            }
        }

        /// <summary>
        /// Called by MainWindow when the content grid size changes (after resize / padding / margins).
        /// Recomputes swatch size to try to fit the number of swatches into the content area.
        /// </summary>
        public void UpdateViewport(double width, double height)
        {
            // Reported sizes are floored at 240 wide and 180 high before fitting.
            _viewportW = Math.Max(240, width);
            _viewportH = Math.Max(180, height);
            RecalcSwatchSize();
        }

        /// <summary>
        /// Fits swatches along the layout axis, caps them by the other axis, then clamps to 48 to
        /// 200, using 80 if the result is not a finite number.
        /// </summary>
        private void RecalcSwatchSize()
        {
            int n = Math.Max(1, Current.Count);

            // border padding 12 each side -> 24 horizontal usable width between margins
            // margin 12 each side -> 24 for both vertical and horizontal margins
            // toolbar height approximated as 60 (header row 48 + padding).
            const double headerApproxPx = 60.0;

            // Usable space: 24 off the width and the 60 header plus 24 off the height; a 520 by
            // 180 viewport leaves 496 by 96.
            double availableW_forSwatches = _viewportW - 24.0; // remove padding(12) + margin(12)
            double availableH = _viewportH - headerApproxPx - 24.0; // remove padding+margins

            // spacing/gap between swatches
            double gap = 12.0;
            // Horizontal example: 5 swatches in 800 by 300 gives floor(776 / 5) - 12 = 143 against
            // a height cap of 216 - 12 = 204, so 143; the 520 by 100 default with 4 swatches gives
            // min(112, 4), which the clamp raises to 48.
            double s;

            // Vertical example: 3 swatches in 300 by 600 gives floor(516 / 3) - 12 = 160 against a
            // width cap of 276 - 12 = 264, so 160.
            if (!IsVertical)
            {
                // horizontal layout: fit N swatches across width (plus gaps), but must also fit height
                s = Math.Floor(availableW_forSwatches / n) - gap;
                s = Math.Min(s, availableH - gap); // ensure it fits vertically
            }
            else
            {
                // vertical layout: fit N swatches down height (plus gaps), but must also fit width
                s = Math.Floor(availableH / n) - gap;
                s = Math.Min(s, availableW_forSwatches - gap);
            }

            // clamp to reasonable min/max so UI doesn't become silly-small or mega-large
            s = Math.Max(48, Math.Min(200, s));

            // store and notify
            SwatchSize = (double.IsNaN(s) || double.IsInfinity(s)) ? 80 : s;
        }

        /// <summary>
        /// Built from the current SwatchSize plus a 12 gap, the 60 header and 24 of margins; with
        /// SwatchSize 100 a row needs 196 and a column of three needs 60 + 336 + 24 = 420.
        /// </summary>
        public double RecommendedHeightForWidth(double width)
        {
            int n = Math.Max(1, Current.Count);
            const double headerApproxPx = 60.0;
            double swatch = SwatchSize + 12; // gap approximated
            if (!IsVertical)
                return headerApproxPx + swatch + 24; // single row
            else
                return headerApproxPx + n * swatch + 24; // one column
        }

        /// <summary>
        /// Mirror of the height calculation without the header; with SwatchSize 100, four swatches
        /// in a row need 4 * 112 + 24 = 472.
        /// </summary>
        public double RecommendedWidthForHeight(double height)
        {
            int n = Math.Max(1, Current.Count);
            double swatch = SwatchSize + 12;
            if (!IsVertical)
                return n * swatch + 24; // row length
            else
                return swatch + 24; // column width
        }

        private void CopyHexSingle(ColorSwatch? sw)
        {
            if (sw is null) return;
            Clipboard.SetText(sw.Hex);
        }

        /// <summary>
        /// Removes the first palette whose name matches ignoring case and writes the whole library;
        /// blank or unknown names do nothing.
        /// </summary>
        private void DeletePaletteByName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            var found = Library.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (found is null) return;
            Library.Remove(found);
            StorageService.SavePalettes(Library);
        }

        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Attach and detach are paired: a detached swatch has neither a handler nor a snapshot, so
        /// Swatch_PropertyChanged ignores it.
        /// </summary>
        private void AttachSwatch(ColorSwatch s)
        {
            s.PropertyChanged += Swatch_PropertyChanged;
            _snapshots[s] = new SwatchSnapshot(s);
        }
        private void DetachSwatch(ColorSwatch s)
        {
            s.PropertyChanged -= Swatch_PropertyChanged;
            _snapshots.Remove(s);
        }

        /// <summary>
        /// True while any TextBoxBase, such as a TextBox, holds keyboard focus.
        /// </summary>
        public bool IsTextEditing() => Keyboard.FocusedElement is TextBoxBase;


        // ---- Mutation capture ----
        private void Current_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Collection changes made by undo or redo only move handlers and snapshots to match;
            // they record nothing.
            if (_undoMgr.IsApplying)
            {
                if (e.OldItems != null) foreach (ColorSwatch s in e.OldItems) DetachSwatch(s);
                if (e.NewItems != null) foreach (ColorSwatch s in e.NewItems) AttachSwatch(s);
                return;
            }

            // Only Add and Remove are recorded; other actions, such as Move or Reset, push no
            // entry.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
            {
                foreach (ColorSwatch s in e.NewItems)
                {
                    // The index is taken when the swatch is added, and redo clamps it to the
                    // current count before reinserting.
                    int idx = Current.IndexOf(s);
                    var pair = new ActionPair(
                        "Add swatch",
                        redo: () => { if (!Current.Contains(s)) Current.Insert(Math.Min(idx, Current.Count), s); },
                        undo: () => { if (Current.Contains(s)) Current.Remove(s); }
                    );
                    _undoMgr.Push(pair, applyRedo: false);
                    AttachSwatch(s);
                }
            }
            else if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
            {
                foreach (ColorSwatch s in e.OldItems)
                {
                    // OldStartingIndex is used for every removed item; if it is negative or past
                    // the end when undone, the swatch is appended instead.
                    int idx = e.OldStartingIndex;
                    var pair = new ActionPair(
                        "Remove swatch",
                        redo: () => { if (Current.Contains(s)) Current.Remove(s); },
                        undo: () => { if (!Current.Contains(s)) { int at = (idx >= 0 && idx <= Current.Count) ? idx : Current.Count; Current.Insert(at, s); } }
                    );
                    _undoMgr.Push(pair, applyRedo: false);
                    DetachSwatch(s);
                }
            }
        }

        /// <summary>
        /// Turns each swatch property change into an undo entry by comparing against the snapshot,
        /// then advances the snapshot so the next edit diffs against the new value.
        /// </summary>
        private void Swatch_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (sender is not ColorSwatch s) return;
            if (!_snapshots.TryGetValue(s, out var snap)) return;
            // Changes made by undo/redo must not push new entries, or undoing would refill the
            // redo history with itself; the snapshot still follows them, so the next edit diffs
            // against the restored value.
            if (_undoMgr.IsApplying) { snap.UpdateFrom(s); return; }

            // Colour, hex and editable-hex changes are all compared by Color; if one edit raises
            // several of these names, the snapshot update after the first leaves later ones with
            // no difference, so one entry is pushed.
            if (e.PropertyName == nameof(ColorSwatch.Color) || e.PropertyName == nameof(ColorSwatch.Hex) || e.PropertyName == nameof(ColorSwatch.HexEditable))
            {
                // Old and new values are captured into locals so the redo and undo closures
                // restore exactly these values.
                var old = snap.Color; var neu = s.Color;
                if (old != neu)
                {
                    var pair = new ActionPair(
                        "Change color",
                        redo: () => { s.Color = neu; },
                        undo: () => { s.Color = old; }
                    );
                    _undoMgr.Push(pair, applyRedo: false);
                    snap.UpdateFrom(s);
                }
            }
            else if (e.PropertyName == nameof(ColorSwatch.Name))
            {
                var old = snap.Name; var neu = s.Name;
                if (old != neu)
                {
                    var pair = new ActionPair(
                        "Rename swatch",
                        redo: () => { s.Name = neu; },
                        undo: () => { s.Name = old; }
                    );
                    _undoMgr.Push(pair, applyRedo: false);
                    snap.UpdateFrom(s);
                }
            }
            else if (e.PropertyName == nameof(ColorSwatch.IsLocked))
            {
                var old = snap.IsLocked; var neu = s.IsLocked;
                if (old != neu)
                {
                    var pair = new ActionPair(
                        "Toggle lock",
                        redo: () => { s.IsLocked = neu; },
                        undo: () => { s.IsLocked = old; }
                    );
                    _undoMgr.Push(pair, applyRedo: false);
                    snap.UpdateFrom(s);
                }
            }
        }
        /// <summary>
        /// Opens the address through the shell so the system default handler launches it; any
        /// exception is swallowed and the app carries on.
        /// </summary>
        private void OpenWebsite()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://colourworks.example",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }


        // Trigger from "Save" button
        private void SavePaletteRequested()
        {
            // The name check here and the save below trim and default the name the same way, so
            // the prompt and the save agree on which palette matches.
            var name = (PaletteName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = $"Pungent N°.{Library.Count + 1}";

            // A match ignoring case opens the overwrite prompt instead of saving;
            // ConfirmOverwriteCmd then completes the save.
            var exists = Library.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (exists)
            {
                IsOverwritePromptOpen = true;
            }
            else
            {
                SavePaletteInternal(overwrite: false);
            }
        }

        /// <summary>
        /// Builds the palette, replaces a same-named one only when overwrite is true, writes the
        /// library and closes the save, load and overwrite popups.
        /// </summary>
        private void SavePaletteInternal(bool overwrite)
        {
            var name = (PaletteName ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name)) name = $"Pungent N°.{Library.Count + 1}";

            // The saved palette holds copies of the swatches in their current order, so later
            // edits do not alter it.
            var palette = new Palette
            {
                Name = name,
                Swatches = Current.Select(s => new ColorSwatch { Color = s.Color, IsLocked = s.IsLocked, Name = s.Name }).ToList()
            };

            var existing = Library.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // Without overwrite a name clash abandons the save and leaves every popup as it
                // was.
                if (!overwrite) return;
                Library.Remove(existing);
            }

            Library.Add(palette);
            StorageService.SavePalettes(Library);

            IsSavePopupOpen = false;
            IsLoadPanelOpen = false;
            IsOverwritePromptOpen = false;

            // Suggests the next default name, counting the palette just saved.
            PaletteName = $"Pungent N°.{Library.Count + 1}";
        }

        /// <summary>
        /// Deletes the last unlocked swatch through DeleteSwatch, so the removal is undoable;
        /// locked swatches at the end are skipped and nothing happens if all are locked.
        /// </summary>
        private void RemoveOne()
        {
            if (Current.Count <= 1) return;
            // Scanning from the end makes this remove the rightmost unlocked swatch, for example
            // the third of three when only the first is locked.
            for (int i = Current.Count - 1; i >= 0; i--)
            {
                if (!Current[i].IsLocked)
                {
                    DeleteSwatch(Current[i]);
                    break;
                }
            }
            (RemoveOneCmd as RelayCommand)?.RaiseCanExecuteChanged();
        }


        // --- Tutorial State & Data ---
        public ObservableCollection<TutorialTopic> TutorialTopics
        {
            get => _tutorialTopics;
            set { _tutorialTopics = value; OnPropertyChanged(); }
        }
        private ObservableCollection<TutorialTopic> _tutorialTopics;

        public TutorialTopic SelectedTutorialTopic
        {
            get => _selectedTutorialTopic;
            set { _selectedTutorialTopic = value; OnPropertyChanged(); }
        }
        private TutorialTopic _selectedTutorialTopic;

        /// <summary>
        /// Popup position values are only stored and announced here.
        /// </summary>
        public double TutorialPopupX
        {
            get => _tutorialPopupX;
            set { _tutorialPopupX = value; OnPropertyChanged(); }
        }
        private double _tutorialPopupX;

        public double TutorialPopupY
        {
            get => _tutorialPopupY;
            set { _tutorialPopupY = value; OnPropertyChanged(); }
        }
        private double _tutorialPopupY;

        /// <summary>
        /// Replaces the topic list with four fixed topics and selects the one keyed welcome,
        /// falling back to the first topic.
        /// </summary>
        private void BuildTutorialTopics()
        {
            TutorialTopics = new ObservableCollection<TutorialTopic>
            {
                new TutorialTopic
                {
                    Key = "welcome",
                    Icon = "ℹ",
                    Title = "Welcome",
                    Content = "✶✶✶ Welcome to Pungent Palettes! ✶✶✶\n\nQuick guide:\n"
                        + "✦ Press space to generate a new palette.\n"
                        + "✦ Click & drag swatches to reorder.\n"
                        + "✦ Right-click to refresh a swatch.\n"
                        + "✦ Use the toolbar to generate, save, or adjust settings.\n"
                        + "✦ Lock swatches to retain them while regenerating.\n"
                        + "✦ Drag from any border of the window to resize the palette and change it's layout.\n\n"
                        + "If you enjoy Pungent Palettes any support would be greatly appreciated!\n"
                        + "Visit colourworks.example to donate, or share it with your friends :D"
                },
                new TutorialTopic
                {
                    Key = "toolbar",
                    Icon = "🧰",
                    Title = "Toolbar",
                    Content = "Toolbar actions:\n\n"
                        + "✦ 🔄 Generate  — Make a new palette (keeps locked swatches).\n"
                        + "✦ 💾 Save/Load — Manage saved palettes.\n"
                        + "✦ ☢ Website — Open colourworks.example.\n"
                        + "✦ ❓ Settings — Open the settings panel.\n"
                        + " ➺ Always On Top — Stay above other programs.\n"
                        + " ➺ Reopen this 'Info & Help' panel\n"
                        + "✦ ↩ Undo / ↪ Redo — Reverse or restore changes."
                },
                new TutorialTopic
                {
                    Key = "swatch_controls",
                    Icon = "🎨",
                    Title = "Swatch Controls",
                    Content = "Swatch actions:\n\n"
                        + "✦ 🎨 Pick — Open the color picker.\n"
                        + "✦ 🔒 Lock — Keep color on generate.\n"
                        + "✦ ✕ Delete — Remove the swatch.\n"
                        + "✦ 🔄 Refresh Swatch — Refresh single swatch\n"
                        + "✦ # Hex Field — Enter a new hex code.\n"
                        + "✦ ⎘ Copy Hex — Copy hex code.\n\n"
                        + "Mouse inputs:\n"
                        + "✦ Left-drag — Reorder Swatches.\n"
                        + "✦ Right-click — Refresh single swatch (if unlocked)."
                },
                new TutorialTopic
                {
                    Key = "hotkeys",
                    Icon = "⌨",
                    Title = "Hotkeys",
                    Content = "Keyboard shortcuts:\n\n"
                        + "✦ Spacebar — Regenerate the palette\n"
                        + "✦ Up-Arrow — Add a new swatch\n"
                        + "✦ Down-Arrow — Remove last unlocked swatch\n"
                        + "✦ Ctrl+Z — Undo\n"
                        + "✦ Ctrl+Y / Ctrl+Shift+Z — Redo\n"
                        + "✦ Ctrl+S - Save/Load panel\n"
                        + "✦ Shift+? — Open the Help panel (this)"
                },
            };

            // The fallback only matters if no topic carries the welcome key.
            SelectedTutorialTopic = TutorialTopics.FirstOrDefault(t => t.Key == "welcome")
                                    ?? TutorialTopics.FirstOrDefault();
        }

        /// <summary>
        /// Builds topics only when none exist, so an existing selection survives repeated openings;
        /// a missing selection is set to the first topic.
        /// </summary>
        private void EnsureTutorialInitialized()
        {
            if (TutorialTopics == null || TutorialTopics.Count == 0)
            {
                BuildTutorialTopics();
            }
            if (SelectedTutorialTopic == null)
            {
                SelectedTutorialTopic = TutorialTopics.FirstOrDefault();
            }
        }

        /// <summary>
        /// One help page: Key identifies it for selection, and Icon, Title and Content are display
        /// text; all default to empty strings.
        /// </summary>
        public class TutorialTopic
        {
            public string Key { get; set; } = "";
            public string Icon { get; set; } = "";
            public string Title { get; set; } = "";
            public string Content { get; set; } = "";
        }
    }
}
