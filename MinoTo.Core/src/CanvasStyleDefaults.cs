/*
 * Holds fixed canvas metrics and a table of colors keyed by style-slot name, each slot carrying a
 * light and a dark variant. Callers pass a slot name and a theme flag to Color, which returns the
 * matching packed ARGB integer. The table is built once in a static initializer and is exposed
 * only through that lookup, so callers cannot change it.
 */
namespace MinoTo.Core;

/// <summary>Default canvas metrics and light/dark ARGB colors per style slot.</summary>
public static class CanvasStyleDefaults
{
    public const int GridWidth = 150;
    public const int GridHeight = 50;
    public const int ShadowSize = 50;

    /// <summary>
    /// Picks the Dark or Light member of the slot's pair. The dictionary uses the default ordinal,
    /// case-sensitive string comparer, so a misspelled or differently cased slot name throws
    /// KeyNotFoundException rather than falling back to a default color.
    /// </summary>
    public static int Color(string slot, bool dark) => dark ? Colors[slot].Dark : Colors[slot].Light;

    /// <summary>
    /// Each value is a 32-bit ARGB color stored as a signed int, so any color whose alpha byte has
    /// its top bit set is negative. Many slots repeat the same value in both members, which means
    /// that slot looks the same in either theme. The field is typed as IReadOnlyDictionary over a
    /// private Dictionary, so no code outside this class can add or replace slots.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (int Light, int Dark)> Colors = new Dictionary<string, (int Light, int Dark)>
    {
        // Component slot names follow the pattern
        // Component_{state}_{Selected|Deselected}_{Fill|Edge|Text}_Color. Callers build names of
        // that shape, so adding a state means adding all six combinations.
        ["Component_Normal_Deselected_Fill_Color"] = (-986896, -13421773),
        ["Component_Normal_Deselected_Edge_Color"] = (-8355712, -8355712),
        ["Component_Normal_Deselected_Text_Color"] = (-15066598, -986896),
        ["Component_Normal_Selected_Fill_Color"] = (-5832762, -5832762),
        ["Component_Normal_Selected_Edge_Color"] = (-12914521, -12914521),
        ["Component_Normal_Selected_Text_Color"] = (-10000487, -10000487),
        ["Component_Hidden_Deselected_Fill_Color"] = (-1, -15066598),
        ["Component_Hidden_Deselected_Edge_Color"] = (-8355712, -4210753),
        ["Component_Hidden_Deselected_Text_Color"] = (-10921639, -2500135),
        ["Component_Hidden_Selected_Fill_Color"] = (-5832762, -5832762),
        ["Component_Hidden_Selected_Edge_Color"] = (-12914521, -12914521),
        ["Component_Hidden_Selected_Text_Color"] = (-16770816, -16770816),
        ["Component_Disabled_Deselected_Fill_Color"] = (-10921639, -10921639),
        ["Component_Disabled_Deselected_Edge_Color"] = (-2500135, -2500135),
        ["Component_Disabled_Deselected_Text_Color"] = (-2500135, -2500135),
        ["Component_Disabled_Selected_Fill_Color"] = (-11382403, -11382403),
        ["Component_Disabled_Selected_Edge_Color"] = (-10000487, -10000487),
        ["Component_Disabled_Selected_Text_Color"] = (-10000487, -10000487),
        ["Component_Warning_Deselected_Fill_Color"] = (-27472, -27472),
        ["Component_Warning_Deselected_Edge_Color"] = (-10921639, -10921639),
        ["Component_Warning_Deselected_Text_Color"] = (-16777216, -16777216),
        ["Component_Warning_Selected_Fill_Color"] = (-21082, -21082),
        ["Component_Warning_Selected_Edge_Color"] = (-27472, -27472),
        ["Component_Warning_Selected_Text_Color"] = (-16777216, -16777216),
        ["Component_Error_Deselected_Fill_Color"] = (-2869963, -2869963),
        ["Component_Error_Deselected_Edge_Color"] = (-12845056, -12845056),
        ["Component_Error_Deselected_Text_Color"] = (-16777216, -16777216),
        ["Component_Error_Selected_Fill_Color"] = (-8545536, -8545536),
        ["Component_Error_Selected_Edge_Color"] = (-16764416, -16764416),
        ["Component_Error_Selected_Text_Color"] = (-1, -1),
        ["Component_Label_Deselected_Fill_Color"] = (-13487566, -13487566),
        ["Component_Label_Deselected_Edge_Color"] = (-16777216, -16777216),
        ["Component_Label_Deselected_Text_Color"] = (-1, -1),
        ["Component_Label_Selected_Fill_Color"] = (-5832762, -5832762),
        ["Component_Label_Selected_Edge_Color"] = (-12914521, -12914521),
        ["Component_Label_Selected_Text_Color"] = (-10921639, -10921639),
        ["Galapagos_Deselected_Fill_Color"] = (-65411, -65411),
        ["Galapagos_Deselected_Edge_Color"] = (-10223566, -10223566),
        ["Galapagos_Selected_Fill_Color"] = (-6237666, -6237666),
        ["Galapagos_Selected_Edge_Color"] = (-16764416, -16764416),
        ["Wire_Normal_Color"] = (-8355712, -4210753),
        ["Wire_Empty_Color"] = (-27472, -27472),
        ["Wire_Selected_Start_Color"] = (-12914521, -12914521),
        ["Wire_Selected_End_Color"] = (-10000487, -10000487),
        ["Panel_Default_Color"] = (-1, -14277082),
        ["Group_Default_Color"] = (847282304, 847282304),
        ["Canvas_Background_Color"] = (-855310, -13421773),
        ["Canvas_Gridline_Color"] = (-2500135, -14277082),
        ["Canvas_Edge_Color"] = (-8355712, -8355712),
        ["Canvas_Shadow_Color"] = (-2500135, -14277082),
        ["Monochromatic_Color"] = (-1, -13421773),
    };
}
