CREATE TABLE bgtBudget (bgtYear smallint, bgtNo int, bgsNo int, bgtDepCode varchar(10), bgtWorkUnitNo varchar(10),
  bgtBgtSourceCode varchar(10), bgtAccKind varchar(10), bgtOutlayYear smallint, bgtBizCode varchar(10),
  bgtPlanCode varchar(20), bgtOutlayCode varchar(20), bgtKind varchar(1), bgtMoney money);
CREATE TABLE bgtMonth (bgtYear smallint, bgtNo int, bgtmMonth smallint, bgtmMoney money);
CREATE TABLE bgtPlan (bgtPlanCode varchar(20), bgtPlanName nvarchar(50));
CREATE TABLE bgtDep (bgtDepCode varchar(10), bgtDepName nvarchar(50));
CREATE TABLE bgtOutlay (bgtOutlayYear smallint, bgtOutlayCode varchar(20), bgtOutlayName nvarchar(50), bgtOutlayLevel smallint);
CREATE TABLE bgtVisa (bgtYear smallint, bgtvMonth smallint, bgtDepCode varchar(10), bgtBgtSourceCode varchar(10),
  bgtAccKind varchar(10), bgtOutlayYear smallint, bgtPlanCode varchar(20), bgtOutlayCode varchar(20), bgtMoney money);
