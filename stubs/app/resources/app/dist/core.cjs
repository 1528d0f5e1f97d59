// Stand-in for the app's core script: prints its own name and the version it runs from.
console.log('core.cjs ' + process.env.GLASSBOOK_APP_VERSION_DIR);
console.error('core.cjs: a line on standard error');
