@echo off
python3 "%~dp0renletro_acad_tran.py" %*
