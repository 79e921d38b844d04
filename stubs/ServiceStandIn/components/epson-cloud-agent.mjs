// Stand-in placeholder for epson-cloud-agent.mjs (the real agent file is outside code that only runs under Windows).
