// Stand-in placeholder for epson-trial.mjs (the real agent file is outside code that only runs under Windows).
