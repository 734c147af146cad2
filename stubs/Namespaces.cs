// Stand-in: the namespaces that the scripts import and use nothing from, declared bare. A namespace without
// types is not seen from another assembly, so src's project compiles this file too.
namespace PeltavanVPS { }
namespace PeltavanVPS.V1 { }
namespace PeltavanVPS.V3 { }
namespace GLTFast.Runners { }
namespace UnityEngine.Android { }
namespace UnityEngine.EventSystems { }
namespace UnityEngine.UI { }
namespace TMPro { }
namespace Unity.Properties { }
