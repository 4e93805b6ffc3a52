CREATE TABLE `SchemaVersion` (
  `Version` int(11) NOT NULL,
  `AppliedAt` datetime NOT NULL,
  PRIMARY KEY (`Version`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE `CoordinatorNode` (
  `Slot` int(11) NOT NULL,
  `Address` varchar(200) NOT NULL,
  `Instance` varchar(64) NOT NULL,
  `LastSeen` datetime NOT NULL,
  PRIMARY KEY (`Slot`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;

CREATE TABLE `AiSearchJob` (
  `ID` varchar(24) NOT NULL,
  `UserId` bigint(20) NOT NULL,
  `TenantId` bigint(20) NOT NULL,
  `Query` text NOT NULL,
  `Language` varchar(8) NOT NULL,
  `Recheck` tinyint(1) NOT NULL,
  `CreatedAt` datetime NOT NULL,
  `FinishedAt` datetime DEFAULT NULL,
  `StopRequested` tinyint(1) NOT NULL,
  `Attempt` varchar(32) DEFAULT NULL,
  `LastSeen` datetime DEFAULT NULL,
  `Snapshot` longtext CHARACTER SET utf8mb4 COLLATE utf8mb4_bin DEFAULT NULL CHECK (json_valid(`Snapshot`)),
  PRIMARY KEY (`ID`),
  KEY `IX_AiSearchJob_UserId_FinishedAt` (`UserId`,`FinishedAt`)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4 COLLATE=utf8mb4_general_ci;
