/*
 * Supplies the built-in message map as three nested case-insensitive dictionaries, keyed by layer,
 * then category, then direction, with a message string at each leaf. Create builds a fresh map
 * from two four-by-four text grids on each call, so callers can edit the result without touching
 * the grids. The preset service walks the same two key arrays when it fills in incomplete maps.
 */
namespace CustomQuickChats.Settings;

/// <summary>
/// The built-in message map: Rocket League's defaults on the "Normal" layer, sixteen other quick chats on "Layer".
/// </summary>
public static class DefaultMessages
{
    public static readonly string[] LayerKeys = ["Normal", "Layer"];

    /// <summary>
    /// Category and direction keys, in grid order.
    /// </summary>
    public static readonly string[] DirectionKeys = ["Up", "Left", "Right", "Down"];

    /// <summary>
    /// Rows are categories and columns are directions, both in DirectionKeys order, so Normal[1][2]
    /// ends up at category Left, direction Right.
    /// </summary>
    private static readonly string[][] Normal =
    [
        ["I got it!", "Need boost!", "Take the shot!", "Defending..."],
        ["Nice shot!", "Great pass!", "Thanks!", "What a save!"],
        ["OMG!", "Noooo!", "Wow!", "Close one!"],
        ["$#@%!", "No problem.", "Whoops...", "Sorry!"]
    ];

    private static readonly string[][] Layer =
    [
        ["Go for it!", "Centering!", "In position.", "Incoming!"],
        ["Nice block!", "Nice bump!", "Great clear!", "Well played."],
        ["Calculated.", "Savage!", "Siiiick!", "Whew."],
        ["My bad...", "Oops!", "My fault.", "Good game!"]
    ];

    public static Dictionary<string, Dictionary<string, Dictionary<string, string>>> Create() =>
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Normal"] = CreateLayer(Normal),
            ["Layer"] = CreateLayer(Layer)
        };

    private static Dictionary<string, Dictionary<string, string>> CreateLayer(string[][] texts)
    {
        var layer = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        for (var c = 0; c < DirectionKeys.Length; c++)
        {
            var category = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var d = 0; d < DirectionKeys.Length; d++)
            {
                // Categories reuse the direction keys, so c = 3, d = 0 stores texts[3][0] under
                // Down, then Up.
                category[DirectionKeys[d]] = texts[c][d];
            }

            layer[DirectionKeys[c]] = category;
        }

        return layer;
    }
}
