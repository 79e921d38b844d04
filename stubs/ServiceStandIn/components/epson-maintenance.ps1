# Stand-in placeholder for epson-maintenance.ps1 (the real agent file is outside code that only runs under Windows).
