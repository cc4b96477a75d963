// Stand-in for the GalmeZo film/torrent site (a local stand-in, not the real service).
// Start: dotnet run --project stubs/site -- --urls http://127.0.0.1:5080   (that address is also the default)
Site.SiteServer.Build(args).Run();
