// Stand-in for the app's updater script: prints its own name and the version it runs from.
console.log('updater.cjs ' + process.env.GLASSBOOK_APP_VERSION_DIR);
