// Stand-in for the app's stop script: prints its own name and the version it runs from.
console.log('stop.cjs ' + process.env.GLASSBOOK_APP_VERSION_DIR);
