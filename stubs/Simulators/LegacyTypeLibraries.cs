// Stands in for older simulator/utility COM type libraries that some files import but use nothing from:
// ASCClassLib38 and ASCLibrary (earlier Aspen Plus EO class libraries), ASCLIB, AOLBDUTILSLib (the COM build of the
// product's BD utilities). A namespace must hold a type to be imported, so each holds an empty one.
namespace ASCClassLib38 { public static class TypeLibrary { } }
namespace ASCLibrary { public static class TypeLibrary { } }
namespace ASCLIB { public static class TypeLibrary { } }
namespace AOLBDUTILSLib { public static class TypeLibrary { } }
