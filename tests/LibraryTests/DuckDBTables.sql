-- Test data: the FileInformation, KnowledgeRecords and CompletionChoices definitions, copied as text from
-- LanraraaiSemanticSearch/src/CreateNewDB_Tool_Duck.cs (the program's first-run table definitions).

-- FileInformation_DEFINITION
            CREATE SEQUENCE FileInformationSeq START 1;

            CREATE TABLE FileInformation (
                FileId BIGINT PRIMARY KEY DEFAULT nextval('FileInformationSeq'),
                FilePath VARCHAR(260) NOT NULL,
                FileName VARCHAR(260) NOT NULL,
                LastWriteTimeUtc TIMESTAMP NOT NULL,
                IndexedTimeUtc TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
                Author VARCHAR(255),
                Title VARCHAR(255),
                Note VARCHAR(255),
                NrTries INTEGER NOT NULL DEFAULT 0,
                IndexingStatus VARCHAR(2),
                CONSTRAINT fileinfo_unique UNIQUE (FilePath, FileName)
            );

-- KnowledgeRecords_DEFINITION
            CREATE SEQUENCE KnowledgeRecordsSeq START 1;

CREATE TABLE KnowledgeRecords (
    KnowledgeRecordId BIGINT PRIMARY KEY DEFAULT nextval('KnowledgeRecordsSeq'),
    FileId BIGINT NOT NULL,
    Title TEXT NOT NULL,
    Content TEXT NOT NULL,
    Tokens INTEGER,
    --EmbeddingVector LIST(DOUBLE),  -- ✅ Store directly as a proper array
EmbeddingVector FLOAT[],
    CONSTRAINT FK_KnowledgeRecords_FileInformation_FileId FOREIGN KEY (FileId) REFERENCES FileInformation(FileId)
);


            CREATE INDEX IX_KnowledgeRecords_FileId ON KnowledgeRecords (FileId);

-- CompletionChoices_DEFINITION
 
            CREATE SEQUENCE CompletionChoicesSeq START 1;

            CREATE TABLE CompletionChoices (
                Id BIGINT PRIMARY KEY DEFAULT nextval('CompletionChoicesSeq'),
                Text TEXT,
                "Index" INTEGER,
                LogProbs INTEGER,
                FinishReason TEXT
            );
