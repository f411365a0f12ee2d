#!/usr/bin/env python3
"""Stand-in for the application's installer: makes a demo installation for PatchManager.

make-demo-install.py <install dir> <app data dir> [--exe ArtZvit.exe] [--config PatchManager.exe.config] [--db-version 1.0]

- the install folder with ArtZvit.exe (the stand-in's build output unless --exe names another)
  and an empty plugin folder, as the config's pluginInstallDirectory names it;
- the registry value HKLM\\Software\\MELVOLIA\\ArtZvit InstallPath, where Mono keeps it (root);
- the user and meta databases, made from PatchManager/Schema, at the config's
  databaseFilePath under the app data folder (AZAPPDATA of the PatchManager runs), with their
  [System] version.
"""
import argparse, os, shutil, sqlite3
import xml.etree.ElementTree as ElementTree
from xml.sax.saxutils import escape

HERE = os.path.dirname(os.path.abspath(__file__))
REPO = os.path.dirname(os.path.dirname(HERE))
REGISTRY_KEY = "/etc/mono/registry/LocalMachine/software/melvolia/artzvit"
SCHEMAS = {"QuabeNixUserDatabaseUpdateSection": "User.sql", "QuabeNixMetaDatabaseUpdateSection": "Meta.sql"}

parser = argparse.ArgumentParser()
parser.add_argument("install_dir")
parser.add_argument("app_data_dir")
parser.add_argument("--exe", default=os.path.join(HERE, "bin", "Debug", "net48", "ArtZvit.exe"))
parser.add_argument("--config", default=os.path.join(REPO, "PatchManager", "App.config"))
parser.add_argument("--db-version", default="1.0")
args = parser.parse_args()
install_dir = os.path.abspath(args.install_dir)
config = ElementTree.parse(args.config).getroot()

os.makedirs(install_dir, exist_ok=True)
shutil.copy(args.exe, os.path.join(install_dir, "ArtZvit.exe"))
os.makedirs(os.path.join(install_dir, config.find("CommonUpdateSection").get("pluginInstallDirectory")), exist_ok=True)

os.makedirs(REGISTRY_KEY, exist_ok=True)
with open(os.path.join(REGISTRY_KEY, "values.xml"), "w") as values:
    values.write('<values>\n<value name="InstallPath"\ntype="string">%s</value>\n</values>\n' % escape(install_dir))

for section, schema in SCHEMAS.items():
    database = os.path.join(args.app_data_dir, config.find(section).get("databaseFilePath").replace("\\", "/"))
    os.makedirs(os.path.dirname(database), exist_ok=True)
    if os.path.exists(database):
        os.remove(database)
    with sqlite3.connect(database) as connection, open(os.path.join(REPO, "PatchManager", "Schema", schema)) as sql:
        connection.executescript(sql.read())
        connection.execute("INSERT INTO [System] ([Version]) VALUES (?)", (args.db_version,))
    connection.close()
    print(database)
print(install_dir)
