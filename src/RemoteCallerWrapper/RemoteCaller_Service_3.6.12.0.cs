namespace RemoteCallerWrapper {
}
