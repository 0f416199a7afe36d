@echo off
rem Stand-in of the translator app's entry (see README).
python3 "%~dp0renletro_acad_tran.py" %*
