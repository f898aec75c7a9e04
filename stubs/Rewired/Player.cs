// Stand-in for Rewired (the game's input library, not on this machine): only the type the plug-in names.
namespace Rewired { public class Player { } }
