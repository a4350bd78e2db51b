namespace BRINOTRO.TrayTool.Plugins.CubitBar.Models;

internal sealed class XmpGameEntry { }
internal sealed class XmpPreset { }
internal sealed class XmpGameSchema { }
internal sealed class XmpParamDef { }
internal sealed class XmpParamSnapshot { }
internal sealed class XmpManifestPresetRef { }
internal sealed class XmpParamGroup { }
internal sealed class XmpSchemaFile { }
internal sealed class XmpPresetFile { }
internal sealed class XmpManifestRoot { }
internal sealed class GameRecord { }
internal sealed class FavoriteItem { }
internal sealed class CubitBarSettings { }
