// Stand-in for the KernSmith font library: a namespace the program imports but takes nothing from.
// It holds one empty public type so that the import resolves from another assembly.
namespace KernSmith.MonoGameGum;

public static class MonoGameGumNamespace;
