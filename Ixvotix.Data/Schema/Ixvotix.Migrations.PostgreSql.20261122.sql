CREATE TABLE "SchemaVersion" (
    "Version" integer NOT NULL,
    "AppliedAt" timestamp(0) without time zone NOT NULL,
    CONSTRAINT "PK_SchemaVersion" PRIMARY KEY ("Version")
);

CREATE TABLE "CoordinatorNode" (
    "Slot" integer NOT NULL,
    "Address" character varying(200) NOT NULL,
    "Instance" character varying(64) NOT NULL,
    "LastSeen" timestamp(0) without time zone NOT NULL,
    CONSTRAINT "PK_CoordinatorNode" PRIMARY KEY ("Slot")
);

CREATE TABLE "AiSearchJob" (
    "ID" character varying(24) NOT NULL,
    "UserId" bigint NOT NULL,
    "TenantId" bigint NOT NULL,
    "Query" text NOT NULL,
    "Language" character varying(8) NOT NULL,
    "Recheck" boolean NOT NULL,
    "CreatedAt" timestamp(0) without time zone NOT NULL,
    "FinishedAt" timestamp(0) without time zone,
    "StopRequested" boolean NOT NULL,
    "Attempt" character varying(32),
    "LastSeen" timestamp(0) without time zone,
    "Snapshot" jsonb,
    CONSTRAINT "PK_AiSearchJob" PRIMARY KEY ("ID")
);

CREATE INDEX "IX_AiSearchJob_UserId_FinishedAt" ON "AiSearchJob" ("UserId", "FinishedAt");
