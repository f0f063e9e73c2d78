namespace JalroVan {
}
