// Stand-in for the game's GUI: nothing is drawn. A composer keeps its elements in order, with
// their texts, inputs, buttons and handlers, so the host can show a dialog as text, type into its
// inputs and click its buttons. Bounds and backgrounds are only kept.
namespace Vintagestory.API.Client
{
    public abstract class GuiDialog
    {
        protected ICoreClientAPI capi;
        private bool opened;

        public GuiDialogComposers Composers { get; } = new GuiDialogComposers();

        public GuiDialog(ICoreClientAPI capi)
        {
            this.capi = capi;
        }

        public abstract string ToggleKeyCombinationCode { get; }
        public virtual bool DisableMouseGrab => false;
        public virtual bool PrefersUngrabbedMouse => false;
        public virtual bool Focusable => true;

        public virtual bool ShouldReceiveKeyboardEvents() => true;

        public virtual void OnGuiOpened() { }

        public bool IsOpened() => opened;

        public virtual bool TryOpen()
        {
            opened = true;
            OnGuiOpened();
            return true;
        }

        public virtual bool TryClose()
        {
            opened = false;
            return true;
        }

        public virtual void Dispose() { }
    }

    /// <summary>
    /// A dialog that is part of the screen rather than a window; it has no toggle key.
    /// </summary>
    public abstract class HudElement : GuiDialog
    {
        public HudElement(ICoreClientAPI capi) : base(capi) { }

        public override string ToggleKeyCombinationCode => null;
    }

    public class GuiDialogComposers : Dictionary<string, GuiComposer>
    {
        public void ClearComposers() => Clear();
    }

    public enum EnumDialogArea { CenterMiddle }

    public enum ElementSizing { Fixed }

    public class ElementBounds
    {
        public EnumDialogArea? Area;
        public double X, Y, Width, Height, Padding;
        public ElementSizing BothSizing { get; set; }

        public static ElementBounds Fill => new ElementBounds();

        public static ElementBounds Fixed(double x, double y, double width, double height)
            => new ElementBounds { X = x, Y = y, Width = width, Height = height };

        public static ElementBounds Fixed(EnumDialogArea area, double x, double y, double width, double height)
            => new ElementBounds { Area = area, X = x, Y = y, Width = width, Height = height };

        public ElementBounds WithFixedPadding(double padding)
        {
            Padding = padding;
            return this;
        }
    }

    public class CairoFont
    {
        /// <summary>
        /// Red, green, blue and alpha from 0 to 1; null is the default white.
        /// </summary>
        public double[] Color { get; private set; }

        /// <summary>
        /// Both return a font with no size or colour set, unlike the game's, which set a white font
        /// of the named size.
        /// </summary>
        public static CairoFont WhiteSmallText() => new CairoFont();
        public static CairoFont WhiteMediumText() => new CairoFont();

        public CairoFont WithColor(double[] color)
        {
            Color = color;
            return this;
        }
    }

    public enum GuiElementKind { TitleBar, StaticText, DynamicText, TextInput, Button }

    public class GuiElement
    {
        public GuiElementKind Kind;
        public string Text = "";
        public string Key;
        public CairoFont Font;
        public Func<bool> OnClick;
        public Action OnClose;
    }

    public class GuiElementTextInput : GuiElement
    {
        public Action<string> OnTextChanged;

        /// <summary>
        /// Sets the text and, as typing does, calls the change handler.
        /// </summary>
        public void SetValue(string text, bool triggerChange = true)
        {
            Text = text;
            if (triggerChange) OnTextChanged?.Invoke(text);
        }
    }

    public class GuiComposer
    {
        public string DialogName { get; }
        public List<GuiElement> Elements { get; } = new List<GuiElement>();

        public GuiComposer(string dialogName)
        {
            DialogName = dialogName;
        }

        private GuiComposer Add(GuiElement element)
        {
            Elements.Add(element);
            return this;
        }

        /// <summary>
        /// Adds no element and ignores all its arguments, unlike the game, which adds a background
        /// element to the dialog.
        /// </summary>
        public GuiComposer AddShadedDialogBG(ElementBounds bounds, bool withTitleBar = true, double strokeWidth = 5.0, float alpha = 0.75f) => this;

        public GuiComposer AddDialogTitleBar(string text, Action onClose)
            => Add(new GuiElement { Kind = GuiElementKind.TitleBar, Text = text, OnClose = onClose });

        public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds)
            => Add(new GuiElement { Kind = GuiElementKind.StaticText, Text = text, Font = font });

        public GuiComposer AddDynamicText(string text, CairoFont font, ElementBounds bounds, string key)
            => Add(new GuiElement { Kind = GuiElementKind.DynamicText, Text = text, Font = font, Key = key });

        public GuiComposer AddTextInput(ElementBounds bounds, Action<string> onTextChanged, CairoFont font, string key)
            => Add(new GuiElementTextInput { Kind = GuiElementKind.TextInput, Font = font, Key = key, OnTextChanged = onTextChanged });

        public GuiComposer AddSmallButton(string text, Func<bool> onClick, ElementBounds bounds)
            => Add(new GuiElement { Kind = GuiElementKind.Button, Text = text, OnClick = onClick });

        /// <summary>
        /// Returns the composer unchanged, with nothing laid out or rendered, unlike the game,
        /// whose Compose builds the dialog from its elements and bounds.
        /// </summary>
        public GuiComposer Compose(bool focusFirstElement = true) => this;

        public GuiElementTextInput GetTextInput(string key)
            => Elements.OfType<GuiElementTextInput>().FirstOrDefault(e => e.Key == key);
    }
}
