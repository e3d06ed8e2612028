// The plug-in keeps its state in statics (Plugin, PluginEndpoint, Paths, the GUI), as in the game: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
