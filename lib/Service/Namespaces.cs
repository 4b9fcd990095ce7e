// Namespaces that first-commit files import (using) while none of the names those files use lives in them;
// a `using` of a namespace compiles only when the namespace holds a type, so each holds one inaccessible marker.
namespace AOLService { static class NamespaceMarker { } }
namespace AOLBDUtils.BDUtils { static class NamespaceMarker { } }
namespace AOLDUtilM { static class NamespaceMarker { } }
namespace AspenTech.AO.DUtils { static class NamespaceMarker { } }
namespace ConfigDLL { static class NamespaceMarker { } }
namespace AOLUtils.PIIntegratorInterface { static class NamespaceMarker { } }
