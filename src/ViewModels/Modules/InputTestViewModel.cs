/*
 * Drives the input check through its phases: the user types into a prompt box, presses the
 * physical keys in a fixed checklist while a keyboard hook feeds key-downs in, then moves on the
 * touchpad until points land in all four border bands. Key presses, skips and their undo history
 * share one stack. FinishKeySequence freezes the key counts into a KeyboardTestResult, and the
 * touchpad phase keeps adding edges and the touchpad mode to it. ExecuteAsync keeps the hook
 * running only while it awaits the module's completion task.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using GallaVia.Localization;
using GallaVia.Models;
using GallaVia.Services;
using Key = System.Windows.Input.Key;

namespace GallaVia.ViewModels.Modules;

public class InputTestViewModel : TestModuleViewModelBase
{
    /// <summary>
    /// Typed text is never compared with this prompt; only its trimmed length is checked against
    /// MinTypedLength.
    /// </summary>
    public const string TypingPrompt = "The quick brown fox jumps over the lazy dog 1234567890 !@#$%^&*()";
    /// <summary>
    /// Next enables once the trimmed text reaches this length, so "   hello world   " trims to 11
    /// and stays disabled, while 20 visible characters enable it.
    /// </summary>
    private const int MinTypedLength = 20;

    /// <summary>
    /// Each AllKeys entry gets one KeyCheckItem, shared by this bound list and _keyLookup, so a
    /// hook press and a clicked key cap change the same object.
    /// </summary>
    public ObservableCollection<KeyCheckItem> KeyChecklist { get; } = new();
    private readonly Dictionary<Key, KeyCheckItem> _keyLookup = [];

    private readonly IKeyboardHookService _keyboardHook;
    private readonly Dispatcher _dispatcher;

    public RelayCommand ToggleSkipModeCommand { get; }
    public RelayCommand KeyCapClickCommand { get; }
    public RelayCommand UndoCommand { get; }
    private KeyboardTestPhase _phase;
    private string _typedText = string.Empty;
    private string _lastKeyPressed = "—";
    private bool _anyTouchDetected;
    private KeyboardTestResult? _keyboardResult;
    private bool _isSkipMode;
    /// <summary>
    /// Undo log. WasSkip entries toggle IsSkipped back and the others undo one press. A real press
    /// of a skipped key pushes two entries, so two undos are needed to restore the skip.
    /// </summary>
    private readonly Stack<(KeyCheckItem Item, bool WasSkip)> _history = new();

    public InputTestViewModel(IKeyboardHookService keyboardHook)
        : base(TestModule.Input, "Keyboard & Touchpad", "Type a prompt, press every key, then draw on the touch canvas")
    {
        _keyboardHook = keyboardHook;
        _dispatcher = Application.Current.Dispatcher;
        // Subscribed for the object's lifetime; the hook itself only runs between Start and Stop
        // in ExecuteAsync.
        _keyboardHook.KeyDown += OnKeyDown;

        // AllKeys is a static field, so it is filled before this constructor runs even though it
        // is declared further down.
        foreach ((var key, var label) in AllKeys)
        {
            var item = new KeyCheckItem(key, label);
            KeyChecklist.Add(item);
            _keyLookup[key] = item;
        }

        // Entering KeySequence is what lets OnKeyDown start counting presses.
        NextFromTypingCommand = new RelayCommand(
            _ => Phase = KeyboardTestPhase.KeySequence,
            _ => TypedText.Trim().Length >= MinTypedLength);

        FinishKeySequenceCommand = new RelayCommand(_ => FinishKeySequence());
        // Pass needs at least one pressed key; FinishKeySequence re-queries this enabled state.
        ContinueCommand = new RelayCommand(_ => ConfirmPass(), _ => PressedKeysCount > 0);
        ReportIssueCommand = new RelayCommand(_ => ConfirmFail());
        ToggleSkipModeCommand = new RelayCommand(_ => IsSkipMode = !IsSkipMode);
        // Any parameter that is not a KeyCheckItem is ignored.
        KeyCapClickCommand = new RelayCommand(
            p => { if (p is KeyCheckItem k) ClickKeyCap(k); });
        UndoCommand = new RelayCommand(
            _ => Undo(), _ => _history.Count > 0);
    }

    public bool IsSkipMode
    {
        get => _isSkipMode;
        private set => SetField(ref _isSkipMode, value);
    }

    /// <summary>
    /// Recounted on every read, so each change to a skip raises this property by hand.
    /// </summary>
    public int SkippedCount => KeyChecklist.Count(k => k.IsSkipped);

    public void ClickKeyCap(KeyCheckItem item)
    {
        // A skipped key cap always unskips on click, whether or not skip mode is on.
        if (item.IsSkipped)
        {
            item.IsSkipped = false;
            _history.Push((item, WasSkip: true));
        }
        else if (IsSkipMode && item.PressCount == 0)
        {
            // Skip mode skips one unpressed key and then turns itself off. A pressed key, or any
            // click outside skip mode, returns without touching history.
            item.IsSkipped = true;
            _history.Push((item, WasSkip: true));
            IsSkipMode = false;
        }
        else return;

        OnPropertyChanged(nameof(SkippedCount));
        UndoCommand.RaiseCanExecuteChanged();
    }

    public void Undo()
    {
        // An empty history does nothing, which matches UndoCommand's CanExecute.
        if (_history.Count == 0) return;
        var (item, wasSkip) = _history.Pop();
        if (wasSkip)
        {
            // Toggling reverses a skip change in either direction, because skips and unskips both
            // record WasSkip true.
            item.IsSkipped = !item.IsSkipped;
            OnPropertyChanged(nameof(SkippedCount));
        }
        else
        {
            // This guard keeps the count from going below zero.
            if (item.PressCount > 0) item.PressCount--;
        }
        // The display becomes the label of the newest remaining press entry, or the dash when the
        // top entry is a skip or the stack is empty. For example, after pressing A then B and
        // undoing B, it shows A's label.
        LastKeyPressed = _history.Count > 0 && !_history.Peek().WasSkip
            ? _history.Peek().Item.Label : "—";
        UndoCommand.RaiseCanExecuteChanged();
    }

    // --- Touchpad edge coverage -------------------------------------------
    private readonly HashSet<TouchpadEdge> _edges = [];
    private bool _precisionTouchpad;

    /// <summary>
    /// True when the touchpad reports touch contacts (Precision Touchpad) rather than
    /// emulated mouse motion. Recorded in the keyboard result as the touchpad mode.
    /// </summary>
    public bool IsPrecisionTouchpad
    {
        get => _precisionTouchpad;
        set
        {
            // Only a result that already exists is updated; before FinishKeySequence, the value is
            // copied in when the result is created.
            if (SetField(ref _precisionTouchpad, value) && KeyboardResult is { } r)
                r.TouchpadMode = value ? "precision" : "pointer";
        }
    }

    /// <summary>
    /// With 0.08, y ≤ 0.08 reaches Top and y ≥ 0.92 reaches Bottom; x works the same way for Left
    /// and Right.
    /// </summary>
    public const double EdgeMargin = 0.08; // fraction of each axis treated as "the border"

    // Distinct flags so the view can show progress per edge.
    public bool TopReached => _edges.Contains(TouchpadEdge.Top);
    public bool BottomReached => _edges.Contains(TouchpadEdge.Bottom);
    public bool LeftReached => _edges.Contains(TouchpadEdge.Left);
    public bool RightReached => _edges.Contains(TouchpadEdge.Right);
    /// <summary>
    /// Only the four TouchpadEdge values below are ever added, so a count of 4 means every band was
    /// touched.
    /// </summary>
    public bool AllEdgesReached => _edges.Count == 4;
    public int EdgesReachedCount => _edges.Count;

    /// <summary>
    /// Feed normalized (0-1) pad coordinates; records which edge bands were reached.
    /// Only a touch *at the edge* counts — middle-of-the-pad movement adds nothing.
    /// </summary>
    public void RegisterTouchpadPoint(double x, double y)
    {
        // Any point, even one in the middle of the pad, counts as touch activity.
        AnyTouchDetected = true;
        bool changed = false;
        // The four checks are independent, so a corner point such as (0.05, 0.95) adds Left and
        // Bottom in one call. HashSet.Add returns false for an edge already present.
        if (y <= EdgeMargin) changed |= _edges.Add(TouchpadEdge.Top);
        if (y >= 1 - EdgeMargin) changed |= _edges.Add(TouchpadEdge.Bottom);
        if (x <= EdgeMargin) changed |= _edges.Add(TouchpadEdge.Left);
        if (x >= 1 - EdgeMargin) changed |= _edges.Add(TouchpadEdge.Right);
        if (!changed) return; // avoid raising change notifications on every mouse move

        // Edges reach the result only once it exists, written as lowercase enum names ordered by
        // enum value.
        if (KeyboardResult is { } result)
            result.TouchpadEdges = _edges.OrderBy(e => e).Select(e => e.ToString().ToLowerInvariant()).ToList();

        OnPropertyChanged(nameof(TopReached));
        OnPropertyChanged(nameof(BottomReached));
        OnPropertyChanged(nameof(LeftReached));
        OnPropertyChanged(nameof(RightReached));
        OnPropertyChanged(nameof(AllEdgesReached));
        OnPropertyChanged(nameof(EdgesReachedCount));
    }

    public KeyboardTestPhase Phase { get => _phase; private set => SetField(ref _phase, value); }
    public string TypingPromptText => TypingPrompt;

    public string TypedText
    {
        get => _typedText;
        set
        {
            if (SetField(ref _typedText, value))
                NextFromTypingCommand.RaiseCanExecuteChanged();
        }
    }

    public string LastKeyPressed
    {
        get => _lastKeyPressed;
        private set => SetField(ref _lastKeyPressed, value);
    }

    public bool AnyTouchDetected
    {
        get => _anyTouchDetected;
        private set => SetField(ref _anyTouchDetected, value);
    }

    public KeyboardTestResult? KeyboardResult
    {
        get => _keyboardResult;
        private set => SetField(ref _keyboardResult, value);
    }

    private int PressedKeysCount => _keyLookup.Values.Count(k => k.PressCount > 0);

    public RelayCommand NextFromTypingCommand { get; }
    public RelayCommand FinishKeySequenceCommand { get; }
    public RelayCommand ContinueCommand { get; }
    public RelayCommand ReportIssueCommand { get; }

    /// <summary>
    /// Marks touch activity without a coordinate, so no edge can be recorded from it.
    /// </summary>
    public void RegisterTouchInput() => AnyTouchDetected = true;

    public void BypassByUser() => ResolveAsBypassed();

    /// <summary>
    /// Hook events are queued onto the UI dispatcher before they touch bound state. The raw Key
    /// name (D1 for the 1 key) is shown in every phase, but a key is counted only during
    /// KeySequence and only if it is in the lookup.
    /// </summary>
    private void OnKeyDown(object? sender, Key key) => _dispatcher.BeginInvoke(() =>
    {
        LastKeyPressed = key.ToString();
        if (Phase == KeyboardTestPhase.KeySequence && _keyLookup.TryGetValue(key, out var item))
            RegisterKeyPress(item);
    });

    public void RegisterKeyPress(KeyCheckItem item)
    {
        // Pressing a skipped key cancels its skip first, and the cancel is logged as its own
        // history entry.
        if (item.IsSkipped) { item.IsSkipped = false; _history.Push((item, true)); OnPropertyChanged(nameof(SkippedCount)); }
        // Repeat presses keep counting; FinishKeySequence reports any count above one as a double
        // press.
        item.PressCount++;
        _history.Push((item, false));
        UndoCommand.RaiseCanExecuteChanged();
    }

    private void FinishKeySequence()
    {
        var missing = new List<string>();
        var doublePressed = new List<string>();
        var skipped = new List<string>();
        foreach (var item in KeyChecklist)
        {
            // Skipped keys go only to the skipped list and are never reported as missing or
            // doubled.
            if (item.IsSkipped) { skipped.Add(item.Label); continue; }
            if (item.PressCount == 0) missing.Add(item.Label);
            else if (item.PressCount > 1) doublePressed.Add(item.Label);
        }

        IsSkipMode = false;
        // With the 82 keys in AllKeys and 2 skips, TotalKeysChecked is 80. A key with PressCount 0
        // goes to MissingKeys, and one with 3 goes to DoublePressedKeys.
        KeyboardResult = new KeyboardTestResult
        {
            TotalKeysChecked = KeyChecklist.Count - skipped.Count,
            MissingKeys = missing,
            DoublePressedKeys = doublePressed,
            SkippedKeys = skipped,
            TouchpadMode = IsPrecisionTouchpad ? "precision" : "pointer",
        };

        // Leaving KeySequence also stops OnKeyDown from counting further presses.
        Phase = KeyboardTestPhase.Touchpad;
        ContinueCommand.RaiseCanExecuteChanged();
    }

    protected override async Task<bool> ExecuteAsync(CancellationToken cancellationToken)
    {
        RegisterCancellation(cancellationToken);
        // The hook runs only while the module awaits its verdict; finally stops it however that
        // await ends.
        _keyboardHook.Start();
        try
        {
            return await CompletionSource.Task;
        }
        finally
        {
            _keyboardHook.Stop();
        }
    }

    // The physical keys checked in the key sequence, in on-screen keyboard order.
    // Matching in OnKeyDown is by Key.
    private static readonly (Key Key, string Label)[] AllKeys =
    [
        (Key.Escape, "Esc"),
        (Key.F1, "F1"), (Key.F2, "F2"), (Key.F3, "F3"), (Key.F4, "F4"),
        (Key.F5, "F5"), (Key.F6, "F6"), (Key.F7, "F7"), (Key.F8, "F8"),
        (Key.F9, "F9"), (Key.F10, "F10"), (Key.F11, "F11"), (Key.F12, "F12"),

        (Key.Oem3, "`"), (Key.D1, "1"), (Key.D2, "2"), (Key.D3, "3"), (Key.D4, "4"),
        (Key.D5, "5"), (Key.D6, "6"), (Key.D7, "7"), (Key.D8, "8"), (Key.D9, "9"), (Key.D0, "0"),
        (Key.OemMinus, "-"), (Key.OemPlus, "="), (Key.Back, "Backspace"),

        (Key.Tab, "Tab"),
        (Key.Q, "Q"), (Key.W, "W"), (Key.E, "E"), (Key.R, "R"), (Key.T, "T"),
        (Key.Y, "Y"), (Key.U, "U"), (Key.I, "I"), (Key.O, "O"), (Key.P, "P"),
        (Key.OemOpenBrackets, "["), (Key.Oem6, "]"), (Key.OemPipe, "\\"),

        (Key.CapsLock, "Caps"),
        (Key.A, "A"), (Key.S, "S"), (Key.D, "D"), (Key.F, "F"), (Key.G, "G"),
        (Key.H, "H"), (Key.J, "J"), (Key.K, "K"), (Key.L, "L"),
        (Key.OemSemicolon, ";"), (Key.OemQuotes, "'"), (Key.Enter, "Enter"),

        (Key.LeftShift, "L-Shift"),
        (Key.Z, "Z"), (Key.X, "X"), (Key.C, "C"), (Key.V, "V"), (Key.B, "B"),
        (Key.N, "N"), (Key.M, "M"), (Key.OemComma, ","), (Key.OemPeriod, "."), (Key.OemQuestion, "/"),
        (Key.RightShift, "R-Shift"),

        (Key.LeftCtrl, "L-Ctrl"), (Key.LWin, "Win"), (Key.LeftAlt, "L-Alt"),
        (Key.Space, "Space"),
        (Key.RightAlt, "R-Alt"), (Key.RightCtrl, "R-Ctrl"),

        (Key.Insert, "Insert"), (Key.Delete, "Delete"), (Key.Home, "Home"), (Key.End, "End"),
        (Key.PageUp, "PageUp"), (Key.PageDown, "PageDown"),

        (Key.Up, "↑"), (Key.Down, "↓"), (Key.Left, "←"), (Key.Right, "→"),
    ];
}
