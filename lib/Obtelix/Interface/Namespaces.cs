// 只被 using 引入、src 未使用其类型的命名空间（留一个内部类型，使命名空间存在于程序集中）
namespace Obtelix.Interface.Intelligence
{
    internal static class NamespaceDoc { }
}

namespace Obtelix.Interface.KingdeeERP
{
    internal static class NamespaceDoc { }
}

namespace Obtelix.MessageCenter.BusInterface
{
    internal static class NamespaceDoc { }
}

namespace Obtelix.Validation
{
    internal static class NamespaceDoc { }
}
