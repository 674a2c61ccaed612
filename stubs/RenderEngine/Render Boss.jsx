// Stand-in for Render Boss's After Effects render script (the After Effects side of Render Boss, which
// is not part of this program). Render Boss installs it in each After Effects' Scripts folder, and
// RenderProcess has After Effects run it with a variables file. The After Effects stand-in
// (stubs/AfterEffects/aerender) does what this script would do there: it reads the variables, renders
// the frames and reports to ae<N>.out.
