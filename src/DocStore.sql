-- Tabulka DocStore, do které komunikátor (MySqlDocStore) přímo čte a zapisuje dokumenty.
CREATE TABLE IF NOT EXISTS DocStore (
  Id INT NOT NULL PRIMARY KEY,
  Doc LONGBLOB NULL
);
