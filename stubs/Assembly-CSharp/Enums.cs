// Stand-in for the game's enums (host assembly, not on this machine): one member for each meaning the plug-in uses.
public enum ChaosLang { English, Chinese }
// The game's six elements, plus a neutral one; LegendAPI appends registered elements after these.
public enum ElementType { Fire, Air, Earth, Lightning, Water, Chaos, Normal }
// Additive adds the value; PercentAdd sums values as fractions of the base; PercentMultiplication multiplies by (1 + value);
// Override sets the value; FixedHighest raises to at least the value. Mods apply in ascending priority.
public enum VarStatModType { Additive, PercentAdd, PercentMultiplication, Override, FixedHighest }
