namespace EvriTor.App.EvriTor_App_XamlTypeInfo
{
    // DELEGATE STUBS.

    // Type Activator Delegate.
    internal delegate object Activator();

    // Method Invocation Delegates.
    internal delegate void StaticInitializer();
    internal delegate void Setter( object instance, object value);
    internal delegate object Getter( object instance);
    internal delegate object CreateFromStringMethod(string args);
    internal delegate object BoxInstanceMethod(object instance);
    internal delegate void AddToCollection(object instance, object item);
    internal delegate void AddToDictionary(object instance, object key, object item);
}
namespace EvriTor.App.Views {
    public enum CreatorTool { Trim, CutAndSpeed, Text, Captions, Look, Sound, Layout }
    public enum CreatorLane { Video, Text, Zoom, Audio }
    [System.Flags]
    public enum CreatorCapabilities { None = 0, Split = 1, Delete = 2, Speed = 4, AddText = 8, AddZoom = 16, Snap = 32 }
    [System.Flags]
    public enum CreatorLookControls { None = 0, Brightness = 1, Contrast = 2, Saturation = 4, Warmth = 8, Vignette = 16, All = 31 }
    public enum CreatorCommandKind { SelectTool, SelectItem, Seek, Split, Delete, SetSpeed, Undo, Redo, Save, AddText, AddZoom, SetSnap }
}
