-- Stand-in for the SMS gateway's database: the gateway sends each row of im.api_mt_gmoa as a text message;
-- here MariaDB only keeps the rows. The user and password are the ones send_mobile's connection string gives.
CREATE DATABASE IF NOT EXISTS im CHARACTER SET gb2312;
CREATE TABLE IF NOT EXISTS im.api_mt_gmoa (sm_id VARCHAR(20), mobiles VARCHAR(1000), content VARCHAR(255)) CHARACTER SET gb2312;
CREATE USER IF NOT EXISTS 'im'@'127.0.0.1' IDENTIFIED BY '<password>';
GRANT INSERT, SELECT ON im.api_mt_gmoa TO 'im'@'127.0.0.1';
