-- Inventory tables used by the inventory operations of ClsSQLServer (Classes) and
-- SqlServerDataManager (DAL_SQLServer): part receipt, issue and move, allocation by order,
-- work-order components and headers. Run once on an empty database.

CREATE TABLE tbPart (
    PartNo NVARCHAR(50) NOT NULL PRIMARY KEY,
    PartDesc NVARCHAR(255) NULL
);

CREATE TABLE tbWoHeader (
    WorkOrderName NVARCHAR(50) NOT NULL PRIMARY KEY,
    PartNo NVARCHAR(50) NULL,
    OrdDueDt DATETIME NULL,
    OrdStatus NVARCHAR(20) NULL,
    UpdateDt DATETIME NULL,
    UpdtUser NVARCHAR(50) NULL
);

CREATE TABLE tbWoComponent (
    WorkOrderName NVARCHAR(50) NOT NULL,
    [LineNo] INT NOT NULL,
    PartNo NVARCHAR(50) NOT NULL,
    QtyOrdered FLOAT NULL,
    QtyReceived FLOAT NULL,
    LineDueDt DATETIME NULL,
    PRIMARY KEY (WorkOrderName, [LineNo])
);

CREATE TABLE tbPartAllocation (
    OrderType NVARCHAR(10) NOT NULL,
    OrderName NVARCHAR(50) NOT NULL,
    [LineNo] INT NOT NULL,
    PartNo NVARCHAR(50) NOT NULL,
    PickListNo INT NOT NULL,
    QtyAllocated FLOAT NULL,
    QtyIssued FLOAT NULL,
    QtyCanceled FLOAT NULL,
    LocationId NVARCHAR(50) NULL,
    WarehouseName NVARCHAR(50) NULL,
    UpdateDt DATETIME NULL,
    UpdtUser NVARCHAR(50) NULL
);

CREATE TABLE tbPartLocation (
    WarehouseName NVARCHAR(50) NOT NULL,
    LocationId NVARCHAR(50) NOT NULL,
    PartNo NVARCHAR(50) NOT NULL,
    Qty FLOAT NOT NULL,
    UpdateDt DATETIME NULL,
    UpdtUser NVARCHAR(50) NULL
);

CREATE TABLE tbLocationWarehouse (
    WarehouseName NVARCHAR(50) NOT NULL,
    LocationId NVARCHAR(50) NOT NULL,
    Active BIT NULL,
    UpdateDt DATETIME NULL,
    UpdtUser NVARCHAR(50) NULL,
    PRIMARY KEY (WarehouseName, LocationId)
);

CREATE TABLE tbSequence (
    PartTransId INT NOT NULL
);

INSERT INTO tbSequence (PartTransId) VALUES (0);

CREATE TABLE tbPartTranReceive (
    PartTransId INT NOT NULL,
    PartNo NVARCHAR(50) NOT NULL,
    TransType NVARCHAR(20) NULL,
    ReasonId NVARCHAR(50) NULL,
    Note NVARCHAR(255) NULL,
    ToWarehouseName NVARCHAR(50) NULL,
    ToLocationId NVARCHAR(50) NULL,
    BeforeQty FLOAT NULL,
    Qty FLOAT NULL,
    UpdtUser NVARCHAR(50) NULL,
    UpdateDt DATETIME NULL
);

CREATE TABLE tbPartTranIssue (
    PartTransId INT NOT NULL,
    PartNo NVARCHAR(50) NOT NULL,
    TransType NVARCHAR(20) NULL,
    ReasonId NVARCHAR(50) NULL,
    Note NVARCHAR(255) NULL,
    FromWarehouseName NVARCHAR(50) NULL,
    FromLocationId NVARCHAR(50) NULL,
    BeforeQty FLOAT NULL,
    Qty FLOAT NULL,
    UpdtUser NVARCHAR(50) NULL,
    UpdateDt DATETIME NULL
);
