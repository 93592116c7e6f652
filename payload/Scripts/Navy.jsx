// Navy: the folder of the Navy effect plug-ins, set by Navy Setup when it installs.
var navyPluginRoot = "__NAVY_PLUGIN_ROOT__";
