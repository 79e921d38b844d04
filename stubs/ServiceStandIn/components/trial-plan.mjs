// Stand-in placeholder for trial-plan.mjs (the real agent file is outside code that only runs under Windows).
