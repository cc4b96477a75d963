// BrowseView.cs and FilterResultView.cs import this namespace; nothing lives in it.
namespace GalmeZo.Controls;
