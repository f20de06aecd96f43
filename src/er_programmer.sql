-- The database that the module's test results are recorded in: the table eric4_module, one row
-- per module, keyed by its serial number, with the columns the program writes.
CREATE DATABASE IF NOT EXISTS er_programmer;
USE er_programmer;

CREATE TABLE IF NOT EXISTS eric4_module (
    SN INT UNSIGNED NOT NULL PRIMARY KEY,
    F_UNCAL INT UNSIGNED,
    Date_Last_Test DATETIME,
    Power DOUBLE,
    Harmonic2 DOUBLE,
    Harmonic3 DOUBLE,
    License INT UNSIGNED
);
