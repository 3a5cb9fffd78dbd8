@echo off
rem Writes the .sbmz from the export's zip. Arguments: the zip, the .sbmz path and the option JSON, for SbmzWriter beside it.
"%~dp0SbmzWriter.exe" %*
