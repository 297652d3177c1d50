-- TorlaTra's tables: the plainest columns that the program reads and writes.
-- Load into an empty database: mysql torlatra < db/schema.sql

CREATE TABLE options (
  optname VARCHAR(50) NOT NULL PRIMARY KEY,
  optvalue VARCHAR(100) NOT NULL DEFAULT ''
) DEFAULT CHARSET=utf8mb4;

-- above 148: bank_log has dealnote and position
CREATE TABLE dbversion (
  ver INT NOT NULL
) DEFAULT CHARSET=utf8mb4;
INSERT INTO dbversion (ver) VALUES (149);

CREATE TABLE office (
  code INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  compname VARCHAR(100) NOT NULL,
  hidden INT NOT NULL DEFAULT 0
) DEFAULT CHARSET=utf8mb4;

-- pwd, bpwd, idnum, ipwd hold ENCODE(value, 'YOUR_DECODE_KEY')
CREATE TABLE bankbook (
  code INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ocode INT NOT NULL,
  name VARCHAR(100) NOT NULL DEFAULT '',
  bkname VARCHAR(50) NOT NULL,
  number VARCHAR(50) NOT NULL,
  atype VARCHAR(10) NOT NULL DEFAULT '',
  part INT NOT NULL DEFAULT 0,
  pwd BLOB,
  bid VARCHAR(50) NOT NULL DEFAULT '',
  bpwd BLOB,
  idnum BLOB,
  ipwd BLOB,
  buse INT NOT NULL DEFAULT 1,
  autoyn INT NOT NULL DEFAULT 0,
  automsg VARCHAR(500) NOT NULL DEFAULT '',
  edate VARCHAR(10)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE bank_log (
  code INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  bkname VARCHAR(50) NOT NULL,
  number VARCHAR(50) NOT NULL,
  dealdate VARCHAR(10) NOT NULL,
  gubun VARCHAR(100) NOT NULL DEFAULT '',
  save DOUBLE NOT NULL DEFAULT 0,
  pay DOUBLE NOT NULL DEFAULT 0,
  bkorder VARCHAR(20) NOT NULL DEFAULT '',
  chk INT NOT NULL DEFAULT 0,
  dealnote VARCHAR(100) NOT NULL DEFAULT '',
  position VARCHAR(100) NOT NULL DEFAULT ''
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE bank_sync_fail (
  bank_code INT NOT NULL PRIMARY KEY,
  bkname VARCHAR(50),
  number VARCHAR(50),
  dealdate VARCHAR(8),
  gubun VARCHAR(100),
  save DOUBLE,
  pay DOUBLE,
  failbigo VARCHAR(1000),
  bankbook_code INT,
  bankbook_name VARCHAR(100),
  data_created DATETIME
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE customer (
  code INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  compname VARCHAR(100) NOT NULL,
  compalias VARCHAR(100) NOT NULL DEFAULT '',
  ceoname VARCHAR(50) NOT NULL DEFAULT '',
  bigo VARCHAR(500) NOT NULL DEFAULT '',
  cms_acntnumber VARCHAR(50) NOT NULL DEFAULT '',
  curn_baln_sale DOUBLE NOT NULL DEFAULT 0,
  curn_baln_buy DOUBLE NOT NULL DEFAULT 0,
  pointindex INT NOT NULL DEFAULT 0,
  pointcash DOUBLE NOT NULL DEFAULT 0,
  curnpoint DOUBLE NOT NULL DEFAULT 0,
  lastmodify DATETIME
) DEFAULT CHARSET=utf8mb4;

-- type 6: deposit into a bank account (subcode = bankbook.code); input_type 80: 실시간CMS
CREATE TABLE receive (
  code INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ocode INT NOT NULL,
  dealdate DATE,
  ccode INT NOT NULL,
  type INT NOT NULL,
  amount DOUBLE NOT NULL DEFAULT 0,
  dc DOUBLE NOT NULL DEFAULT 0,
  fee DOUBLE NOT NULL DEFAULT 0,
  savepoint DOUBLE NOT NULL DEFAULT 0,
  usepoint DOUBLE NOT NULL DEFAULT 0,
  subcode INT,
  submemo VARCHAR(100),
  expiredate DATE,
  regucode VARCHAR(10),
  bigo VARCHAR(500),
  deallistno VARCHAR(50),
  gcode INT NOT NULL DEFAULT 0,
  input_type INT NOT NULL DEFAULT 0,
  userstype VARCHAR(10),
  ret_pair_code INT NOT NULL DEFAULT 0,
  createdate DATETIME,
  b_logcode INT
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE payment LIKE receive;

CREATE TABLE local_user (
  code VARCHAR(10) NOT NULL PRIMARY KEY,
  name VARCHAR(50) NOT NULL
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE constrt (
  code INT NOT NULL PRIMARY KEY,
  constname VARCHAR(100) NOT NULL
) DEFAULT CHARSET=utf8mb4;
