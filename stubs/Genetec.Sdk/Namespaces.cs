// Stand-in of the platform SDK, written from the project's calls: namespaces the project imports without using a type from them.
namespace Genetec.Sdk.Devices { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Entities.Devices { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Entities.CustomData { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Media.HttpClient.Resources { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Info { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Messaging { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Messaging.Messages { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Workflows { public static class ImportedNamespace { } }
namespace Genetec.Sdk.Media.Queries { public static class ImportedNamespace { } }
