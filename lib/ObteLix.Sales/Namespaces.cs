// 只被 using 引入、src 未使用其类型的命名空间（留一个内部类型，使命名空间存在于程序集中）
namespace ObteLix.Other
{
    internal static class NamespaceDoc { }
}

namespace ObteLix.XForm.SingContent
{
    internal static class NamespaceDoc { }
}
