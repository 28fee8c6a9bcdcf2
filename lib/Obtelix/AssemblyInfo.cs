// Obtelix：ERP 厂商的集成接口库（Obtelix.Interface、Obtelix.MessageCenter，按 src/ 的调用编写）
namespace Obtelix { }
