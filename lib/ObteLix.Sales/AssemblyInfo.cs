// ObteLix.Sales：ERP 厂商的销售库（ObteLix.Sales、ObteLix.Other、ObteLix.XForm，按 src/ 的调用编写）
namespace ObteLix.Sales { }
