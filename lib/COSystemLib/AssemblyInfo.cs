// COSystemLib：ERP 核心库（按 src/ 的调用编写）
namespace COSystemLib { }
