// Obtelix：ERP 厂商的集成接口库（Obtelix.Interface、Obtelix.MessageCenter，按 src/ 的调用编写）
// ObteLix.Sales 共用这里的 HTTP 发送（WebPost）
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ObteLix.Sales")]
