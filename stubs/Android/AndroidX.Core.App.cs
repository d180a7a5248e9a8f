// Stand-in for AndroidX.Core.App: the namespace only (the core imports it; nothing from it is used).
namespace AndroidX.Core.App
{
	static class Namespace { }
}
