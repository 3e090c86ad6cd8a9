// Stand-in for the Gum UI library: namespaces the program imports but takes nothing from. Each holds
// one empty public type so that the import resolves from another assembly.
namespace Gum.Animation
{
    public static class AnimationNamespace;
}

namespace Gum.DataTypes.Variables
{
    public static class VariablesNamespace;
}

namespace Gum.Forms.DefaultVisuals
{
    public static class DefaultVisualsNamespace;
}

namespace GumCommon
{
    public static class GumCommonNamespace;
}

namespace MonoGameGum
{
    public static class MonoGameGumNamespace;
}
